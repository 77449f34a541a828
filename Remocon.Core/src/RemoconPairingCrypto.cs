/*
 * Implements the pairing handshake crypto. Each side makes or restores a P-256 key and sends
 * PublicKey's base64 point. SessionKey combines its own key with the peer's point and a shared
 * nonce into a 32-byte AES key. The Seal and Open pairs then carry PairSecret and PairedSecret as
 * compact JSON inside AES-GCM. Every opening path returns null, not an exception, for bad base64,
 * a failed tag check or malformed JSON.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Remocon.Core;

public static class RemoconPairingCrypto
{
    /// <summary>
    /// Used as the HKDF info input, so both ends need the same value to derive the same session
    /// key.
    /// </summary>
    public const string Info = "remocon-pair-13";

    public static ECDiffieHellman MakeKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// d is the 32-byte P-256 private scalar.
    /// </summary>
    public static ECDiffieHellman KeyFromPrivate(byte[] d)
    {
        var key = ECDiffieHellman.Create();
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
        });
        return key;
    }

    /// <summary>
    /// Builds the uncompressed point 0x04 || X || Y, with X and Y each 32 bytes, giving 65 bytes,
    /// or 88 base64 characters.
    /// </summary>
    public static string PublicKey(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        var bytes = new byte[65];
        bytes[0] = 0x04;
        q.X!.CopyTo(bytes, 1);
        q.Y!.CopyTo(bytes, 33);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Returns null for an empty peer, bad base64, a length other than 65, a missing 0x04 prefix,
    /// or a point the curve import rejects. The raw agreement secret goes through HKDF-SHA256 with
    /// the nonce as salt, so both sides must use the same nonce.
    /// </summary>
    public static byte[]? SessionKey(
        ECDiffieHellman key,
        string? peer,
        string nonce
    )
    {
        if (string.IsNullOrEmpty(peer))
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String(peer);
            if (bytes.Length != 65 || bytes[0] != 0x04)
            {
                return null;
            }
            using var peerKey = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = bytes[1..33],
                    Y = bytes[33..],
                },
            });
            var secret = key.DeriveRawSecretAgreement(peerKey.PublicKey);
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                secret,
                32,
                Encoding.UTF8.GetBytes(nonce),
                Encoding.UTF8.GetBytes(Info)
            );
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Without an iv, 12 random bytes are used. A supplied iv is used as is, which makes the output
    /// repeat for the same input. Output is iv, ciphertext and 16-byte tag: a 5-byte plaintext
    /// gives 33 bytes, or 44 base64 characters.
    /// </summary>
    public static string Seal(byte[] plain, byte[] key, byte[]? iv = null)
    {
        iv ??= RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(iv, plain, cipher, tag);
        return Convert.ToBase64String(iv.Concat(cipher).Concat(tag).ToArray());
    }

    public static byte[]? Open(string? sealedText, byte[] key)
    {
        if (string.IsNullOrEmpty(sealedText))
        {
            return null;
        }
        try
        {
            var combined = Convert.FromBase64String(sealedText);
            // 28 is the 12-byte iv plus the 16-byte tag, which is the size of an empty plaintext.
            if (combined.Length < 28)
            {
                return null;
            }
            var iv = combined[..12];
            var cipher = combined[12..^16];
            var tag = combined[^16..];
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, 16);
            // A wrong key or altered data fails the tag check with a CryptographicException, which
            // the filter turns into null.
            gcm.Decrypt(iv, cipher, tag, plain);
            return plain;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// clientID is always written. Optional fields are written only when non-null, so OpenPair
    /// reads absent ones back as null.
    /// </summary>
    public static string SealPair(PairSecret secret, byte[] key, byte[]? iv = null) =>
        Seal(
            Json(w =>
            {
                w.WriteString("clientID", secret.ClientID);
                if (secret.ClientName is { } clientName)
                {
                    w.WriteString("clientName", clientName);
                }
                if (secret.Code is { } code)
                {
                    w.WriteString("code", code);
                }
            }),
            key,
            iv
        );

    public static string SealPaired(PairedSecret secret, byte[] key, byte[]? iv = null) =>
        Seal(Json(w => w.WriteString("token", secret.Token)), key, iv);

    /// <summary>
    /// Requires a JSON object with a string clientID. Optional fields that are missing or not
    /// strings become null instead of failing.
    /// </summary>
    public static PairSecret? OpenPair(string? sealedText, byte[] key)
    {
        var plain = Open(sealedText, key);
        if (plain is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(plain);
            var root = document.RootElement;
            if (
                root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("clientID", out var clientID) ||
                clientID.ValueKind != JsonValueKind.String
            )
            {
                return null;
            }
            return new PairSecret(clientID.GetString()!, Optional(root, "clientName"), Optional(root, "code"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static PairedSecret? OpenPaired(string? sealedText, byte[] key)
    {
        var plain = Open(sealedText, key);
        if (plain is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(plain);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("token", out var token) &&
                   token.ValueKind == JsonValueKind.String
                ? new PairedSecret(token.GetString()!)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Optional(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped. Output has no
    /// whitespace.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };

    private static byte[] Json(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before ToArray runs, so the closing brace is
        // in the returned bytes.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}

/*
 * Signs and checks messages between phone and PC with HMAC-SHA256, using a nonce and per-client
 * tokens. SignedText fixes the field order that Proof and Match both depend on, so both sides must
 * build it the same way. ServerProof signs replies over a text that starts with server.
 */
namespace Remocon.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

public static class RemoconAuth
{
    /// <summary>署名する本文。項目を | でつなぐ</summary>
    public static string SignedText(string nonce, ClientMessage message)
    {
        // Each day becomes Start-End, or x when it has no window; for example, days (60,120) and
        // null give 60-120,x.
        var window = message.Schedule is { } schedule
            ? string.Join(",", schedule.Days.Select(d => d is { } w ? $"{w.Start.ToString(CultureInfo.InvariantCulture)}-{w.End.ToString(CultureInfo.InvariantCulture)}" : "x"))
            : "";
        // Missing fields become empty strings, so a null ClientID or Code signs the same as an
        // empty one.
        return string.Join("|", [nonce, message.Seq?.ToString(CultureInfo.InvariantCulture) ?? "", message.Command.ToString(), message.Timer?.ToString(CultureInfo.InvariantCulture) ?? "", window, message.ClientID ?? "", message.Code ?? ""]);
    }

    public static string Proof(string token, string nonce, ClientMessage message)
        => Hmac(token, SignedText(nonce, message));

    private static string Hmac(string token, string text)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(text)));

    /// <summary>パソコンからスマホへの返事の署名。先頭に server を付けて指示の署名と分ける</summary>
    public static string ServerProof(string token, string nonce, string challenge)
        => Hmac(token, $"server|{nonce}|{challenge}");

    /// <summary>32桁の16進かどうか</summary>
    public static bool IsChallenge(string? challenge) => challenge is { Length: 32 } && challenge.All(Uri.IsHexDigit);

    public static string MakeNonce()
        => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>登録の済んでいる端末のうち、この本文でプルーフが合うもの</summary>
    public static string? Match(IReadOnlyDictionary<string, string> clients, string nonce, ClientMessage message)
    {
        if (string.IsNullOrEmpty(message.Proof)) return null;
        var given = Encoding.UTF8.GetBytes(message.Proof);
        string? matched = null;
        // Every client is compared without stopping early, and if several tokens match, the last
        // one wins.
        foreach (var (id, token) in clients)
        {
            if (CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(Proof(token, nonce, message))))
                matched = id;
        }
        return matched;
    }

    /// <summary>
    /// A seq of 1 passes when there is no last value, and a null seq never passes.
    /// </summary>
    public static bool IsNewer(int? seq, int? lastSeq) => seq is { } v && v > (lastSeq ?? 0);
}

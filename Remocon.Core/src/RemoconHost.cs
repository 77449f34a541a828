/*
 * Derives a host identifier from machine identity. Resolve prefers a usable SMBIOS UUID and falls
 * back to a machine GUID, appending the user SID so each user gets a distinct ID. MakeID and
 * SmbiosHash hash prefixed text into 32 lowercase hex characters. UuidFromRawSmbios pulls the UUID
 * out of a raw firmware table.
 */
namespace Remocon.Core;

public static class RemoconHost
{
    public const string PlaceholderUuid = "03000200-0400-0500-0006-000700080009";

    /// <summary>
    /// Trimming and uppercasing first lets the placeholder match in any case. With hyphens removed,
    /// "----" counts as empty. No hex or length check is made.
    /// </summary>
    public static bool IsUsableUuid(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return false;
        }
        var normalized = uuid.Trim().ToUpperInvariant();
        if (normalized == PlaceholderUuid)
        {
            return false;
        }
        var digits = normalized.Replace("-", "", StringComparison.Ordinal);
        return digits.Length != 0 && !digits.All(c => c == '0') && !digits.All(c => c == 'F');
    }

    /// <summary>
    /// Returns an empty string for an unusable UUID; otherwise 32 hex characters, which is 16 of
    /// the 32 digest bytes.
    /// </summary>
    public static string SmbiosHash(string uuid)
    {
        if (!IsUsableUuid(uuid))
        {
            return "";
        }
        var material = "remocon-smbios:" + uuid.Trim().ToUpperInvariant();
        return System.Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))
        )[..32];
    }

    /// <summary>
    /// Makes no usability check and uppercases the whole input, so "abc:s-1" hashes as
    /// "remocon-host:ABC:S-1".
    /// </summary>
    public static string MakeID(string uuid)
    {
        var material = "remocon-host:" + uuid.Trim().ToUpperInvariant();
        return System.Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))
        )[..32];
    }

    public static string? Resolve(
        string? smbiosUuid,
        string? machineGuid,
        string? userSid,
        out string? source
    )
    {
        var sidSuffix = string.IsNullOrWhiteSpace(userSid) ? "" : ":" + userSid.Trim();
        // IsUsableUuid returns false on null, which covers the null-forgiving operator. For " abc
        // " with SID "S-1", MakeID receives "abc:S-1".
        if (IsUsableUuid(smbiosUuid!))
        {
            source = "SMBIOS";
            return MakeID(smbiosUuid!.Trim() + sidSuffix);
        }
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            source = "MachineGuid";
            return MakeID(machineGuid!.Trim() + sidSuffix);
        }
        source = null;
        return null;
    }

    /// <summary>
    /// Read the machine UUID out of the raw SMBIOS table GetSystemFirmwareTable
    /// returns.
    /// </summary>
    public static string? UuidFromRawSmbios(ReadOnlySpan<byte> raw)
    {
        // The header read below needs 8 bytes: byte 1 is the major version, byte 2 the minor, and
        // bytes 4 to 7 the table length in machine byte order.
        if (raw.Length < 8)
        {
            return null;
        }
        var major = raw[1];
        var minor = raw[2];
        var tableLength = (int)System.BitConverter.ToUInt32(raw.Slice(4, 4));
        var cursor = raw[8..];
        if (tableLength < cursor.Length)
        {
            cursor = cursor[..tableLength];
        }

        var position = 0;
        while (position + 4 <= cursor.Length)
        {
            var structType = cursor[position];
            var structLength = cursor[position + 1];
            // Each structure begins with type, length and a two-byte handle, so a length under 4
            // or one past the end means a malformed table.
            if (structLength < 4 || position + structLength > cursor.Length)
            {
                return null;
            }

            // The UUID is at offset 8 of a type 1 structure. From 2.6 on, stored bytes 33 22 11 00
            // 55 44 77 66 print as 00112233-4455-6677.
            if (structType == 1 && structLength >= 24)
            {
                var uuid = cursor.Slice(position + 8, 16);
                // SMBIOS 2.6+ stores the first three UUID fields little-endian;
                // byte-swap them to the standard big-field UUID representation.
                if (!(major > 2 || (major == 2 && minor >= 6)))
                {
                    return $"{uuid[0]:X2}{uuid[1]:X2}{uuid[2]:X2}{uuid[3]:X2}-{uuid[4]:X2}{uuid[5]:X2}-{uuid[6]:X2}{uuid[7]:X2}-{uuid[8]:X2}{uuid[9]:X2}-{uuid[10]:X2}{uuid[11]:X2}{uuid[12]:X2}{uuid[13]:X2}{uuid[14]:X2}{uuid[15]:X2}";
                }
                return $"{uuid[3]:X2}{uuid[2]:X2}{uuid[1]:X2}{uuid[0]:X2}-{uuid[5]:X2}{uuid[4]:X2}-{uuid[7]:X2}{uuid[6]:X2}-{uuid[8]:X2}{uuid[9]:X2}-{uuid[10]:X2}{uuid[11]:X2}{uuid[12]:X2}{uuid[13]:X2}{uuid[14]:X2}{uuid[15]:X2}";
            }
            if (structType == 127)
            {
                return null; // End-of-Table
            }

            // The formatted area is followed by a string set ending in a double NUL.
            var stringStart = position + structLength;
            var stringEnd = stringStart;
            // With no strings, 00 00 directly follows the formatted area, so the next structure
            // starts two bytes on. If no terminator is found, position passes the end and the loop
            // stops.
            while (stringEnd + 1 < cursor.Length && !(cursor[stringEnd] == 0 && cursor[stringEnd + 1] == 0))
            {
                stringEnd += 1;
            }
            position = stringEnd + 2;
        }
        return null;
    }
}

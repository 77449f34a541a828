/*
 * Decides whether a raw address of 4 bytes (IPv4) or 16 bytes (IPv6) is local. Fixed private,
 * loopback and link-local ranges are checked first, then the caller's extra subnets of the same
 * family. A subnet counts only when its prefix is at least /16 for IPv4 or /48 for IPv6, so wider
 * subnets are ignored. IPv4-mapped IPv6 addresses are judged as IPv4, and SamePrefix does the
 * bitwise compare.
 */
namespace Remocon.Core;

/// <summary>ローカルとみなすサブネット1つ</summary>
/// <remarks>PrefixLength = IPv4 は 0〜32、IPv6 は 0〜128。</remarks>
public readonly record struct LocalSubnet(byte[] Address, int PrefixLength);

/// <summary>
/// 接続元がローカルネットワークにあるかの判定
/// </summary>
public static class LocalNetworkRule
{
    /// <summary>ローカルとみなす IPv4 サブネットの prefix 長の下限</summary>
    public const int MinimumIPv4Prefix = 16;

    /// <summary>ローカルとみなす IPv6 サブネットの prefix 長の下限</summary>
    public const int MinimumIPv6Prefix = 48;

    /// <summary>プライベート・ループバック・リンクローカル、または <paramref name="subnets"/> の中なら true</summary>
    public static bool IsLocal(
        byte[]            address,
        IReadOnlyList<LocalSubnet>? subnets = null)
    {
        // A null list is treated as empty, so only the fixed ranges apply.
        var external = subnets ?? Array.Empty<LocalSubnet>();
        // Any other byte length is not local.
        return address.Length switch
        {
            4  => IsLocalIPv4(address, external),
            16 => IsLocalIPv6(address, external),
            _  => false,
        };
    }

    private static bool IsLocalIPv4(byte[] b, IReadOnlyList<LocalSubnet> subnets)
    {
        switch (b[0])
        {
            case 10:  // 10.0.0.0/8
            case 127: return true;
            case 172:
                if (b[1] is >= 16 and <= 31) return true;
                break;
            case 192: if (b[1] == 168) return true; break;
            case 169: if (b[1] == 254) return true; break;
        }
        // IPv6 subnets are skipped here; a 10.x /8 subnet would be ignored as too wide, though
        // 10.x already matched above.
        return subnets.Any(s => s.Address.Length == 4
                             && s.PrefixLength >= MinimumIPv4Prefix
                             && SamePrefix(b, s.Address, s.PrefixLength));
    }

    /// <summary>IPv6 のリンクローカル・ユニークローカル・ループバック、IPv4-mapped のローカル、またはサブネットの中なら true</summary>
    private static bool IsLocalIPv6(byte[] b, IReadOnlyList<LocalSubnet> subnets)
    {
        // リンクローカル fe80::/10
        if (b[0] == 0xfe && (b[1] & 0xc0) == 0x80) return true;
        // ユニークローカル fc00::/7
        if ((b[0] & 0xfe) == 0xfc) return true;
        // ループバック ::1
        if (b.Take(15).All(x => x == 0) && b[15] == 1) return true;
        // IPv4-mapped（::ffff:a.b.c.d）は IPv4 として判定
        if (b.Take(10).All(x => x == 0) && b[10] == 0xff && b[11] == 0xff)
            return IsLocalIPv4(b[12..16], subnets);
        return subnets.Any(s => s.Address.Length == 16
                             && s.PrefixLength >= MinimumIPv6Prefix
                             && SamePrefix(b, s.Address, s.PrefixLength));
    }

    /// <summary>左から <paramref name="length"/> bit、a と b が一致するか</summary>
    public static bool SamePrefix(byte[] a, byte[] b, int length)
    {
        // Mismatched lengths or an out-of-range prefix give false instead of throwing; length 0
        // always matches.
        if (a.Length != b.Length || length < 0 || length > a.Length * 8) return false;
        var whole = length / 8;
        for (var i = 0; i < whole; i++) if (a[i] != b[i]) return false;
        var rest = length % 8;
        if (rest == 0) return true;
        // Example: length 20 gives whole 2 and rest 4, so mask 0xF0 compares only the top 4 bits
        // of byte 2.
        var mask = (byte)(0xff << (8 - rest));
        return (a[whole] & mask) == (b[whole] & mask);
    }
}

/*
 * Tests LocalNetworkRule, which decides from raw address bytes whether a peer counts as local,
 * optionally helped by extra subnets. Also tests DnsLabel, which cuts names to byte limits on
 * UTF-8 character boundaries and sizes TXT values.
 */
using System.Net;
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>家の中からの接続か、公開する名前の長さ</summary>
public class NetworkTests
{
    /// <summary>
    /// Parses the text address and passes its bytes with any extra subnets; IPv4 gives 4 bytes and
    /// IPv6 gives 16.
    /// </summary>
    private static bool Local(string address, params LocalSubnet[] subnets) =>
        LocalNetworkRule.IsLocal(IPAddress.Parse(address).GetAddressBytes(), subnets);

    [Fact]
    public void PrivateLoopbackAndLinkLocalAreLocal()
    {
        // Private ranges, loopback, link-local, IPv6 unique-local and an IPv4-mapped private
        // address all count as local.
        foreach (var a in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.255", "192.168.1.1", "127.0.0.1", "169.254.1.1",
                     "fe80::1", "fd00::1", "::1", "::ffff:192.168.0.2" })
            Assert.True(Local(a), a);
        foreach (var a in new[] { "172.32.0.1", "8.8.8.8", "2001:db8::1", "::ffff:8.8.8.8" })
            Assert.False(Local(a), a);
    }

    [Fact]
    public void ExtraSubnetsCountOnlyWhenNarrowEnough()
    {
        // A /8 subnet is too wide to count, so an address inside it is still not local. The same
        // range at /16 is accepted.
        var wide = new LocalSubnet(IPAddress.Parse("100.64.0.0").GetAddressBytes(), 8);
        var narrow = new LocalSubnet(IPAddress.Parse("100.64.0.0").GetAddressBytes(), 16);
        Assert.False(Local("100.64.3.4", wide));
        Assert.True(Local("100.64.3.4", narrow));
        Assert.False(Local("100.65.3.4", narrow));

        var v6 = new LocalSubnet(IPAddress.Parse("2001:db8:1::").GetAddressBytes(), 48);
        Assert.True(Local("2001:db8:1::5", v6));
        Assert.False(Local("2001:db8:2::5", v6));
    }

    [Fact]
    public void SamePrefixComparesPartialBytes()
    {
        // 0x1F and 0x10 share their top four bits, so 12 bits match but the thirteenth differs.
        // Arrays of different lengths do not match.
        Assert.True(LocalNetworkRule.SamePrefix([10, 0x1F], [10, 0x10], 12));
        Assert.False(LocalNetworkRule.SamePrefix([10, 0x1F], [10, 0x10], 13));
        Assert.False(LocalNetworkRule.SamePrefix([10], [10, 0], 8));
    }

    [Fact]
    public void DnsLabelCutsBetweenCharacters()
    {
        // With a 5-byte limit, a and b take 2 bytes and あ takes 3 more. Adding い would make 8, so
        // it is dropped whole.
        Assert.Equal("abあ", DnsLabel.Truncate("abあい", 5));
        var longName = new string('あ', 30);
        // Thirty あ characters are 90 bytes in UTF-8. The default cut keeps 21 of them, 63 bytes,
        // while a 90-byte limit returns the same string instance.
        Assert.Equal(63, System.Text.Encoding.UTF8.GetByteCount(DnsLabel.Truncate(longName)));
        Assert.Same(longName, DnsLabel.Truncate(longName, 90));
        // The TXT value is cut so that the name, one more character and the value fit within 255.
        Assert.Equal(255 - "name".Length - 1, DnsLabel.TxtValue("name", new string('x', 300)).Length);
    }
}

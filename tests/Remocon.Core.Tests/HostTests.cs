using System.Text;
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>この機械の ID と、登録した iPhone の一覧</summary>
public class HostTests
{
    private static byte[] RawSmbios(byte major, byte minor, byte[] uuid)
    {
        // Header (calling method, major, minor, revision, length), a type 0 structure with one
        // string, a type 1 structure carrying the UUID at offset 8, then end of table.
        var table = new List<byte> { 0, 4, 0, 0 };
        table.AddRange([.. "BIOS"u8, 0, 0]);
        var type1 = new byte[27];
        type1[0] = 1; type1[1] = 27;
        uuid.CopyTo(type1, 8);
        table.AddRange(type1);
        table.AddRange([0, 0, 127, 4, 0, 0, 0, 0]);
        var raw = new List<byte> { 0, major, minor, 0 };
        raw.AddRange(BitConverter.GetBytes((uint)table.Count));
        raw.AddRange(table);
        return raw.ToArray();
    }

    private static readonly byte[] Uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    [Fact]
    public void SmbiosUuidSwapsTheFirstFieldsFromVersionTwoSix()
    {
        Assert.Equal("04030201-0605-0807-090A-0B0C0D0E0F10", RemoconHost.UuidFromRawSmbios(RawSmbios(2, 6, Uuid)));
        Assert.Equal("01020304-0506-0708-090A-0B0C0D0E0F10", RemoconHost.UuidFromRawSmbios(RawSmbios(2, 5, Uuid)));
        Assert.Null(RemoconHost.UuidFromRawSmbios(new byte[4]));
    }

    [Fact]
    public void UnusableUuidsAreRefused()
    {
        Assert.False(RemoconHost.IsUsableUuid(RemoconHost.PlaceholderUuid.ToLowerInvariant()));
        Assert.False(RemoconHost.IsUsableUuid("00000000-0000-0000-0000-000000000000"));
        Assert.False(RemoconHost.IsUsableUuid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));
        Assert.Equal("", RemoconHost.SmbiosHash(" "));
        Assert.True(RemoconHost.IsUsableUuid("04030201-0605-0807-090A-0B0C0D0E0F10"));
    }

    [Fact]
    public void ResolvePrefersSmbiosThenMachineGuidAndIsPerUser()
    {
        const string uuid = "04030201-0605-0807-090A-0B0C0D0E0F10";
        var id = RemoconHost.Resolve(uuid, "guid", "S-1-5-21", out var source);
        Assert.Equal("SMBIOS", source);
        Assert.Equal(RemoconHost.MakeID(uuid + ":S-1-5-21"), id);
        Assert.NotEqual(id, RemoconHost.Resolve(uuid, "guid", "S-1-5-22", out _));

        Assert.Equal(RemoconHost.MakeID("guid"), RemoconHost.Resolve(RemoconHost.PlaceholderUuid, "guid", null, out source));
        Assert.Equal("MachineGuid", source);
        Assert.Null(RemoconHost.Resolve(null, " ", "S-1", out source));
        Assert.Null(source);
    }

    private static readonly TokenList.Machine Here = new("host", "guid", "hash");

    [Fact]
    public void TokenListRoundTripsOnTheSameHost()
    {
        var clients = new Dictionary<string, string> { ["b"] = "t2", ["a"] = "t1" };
        var parsed = TokenList.Parse(TokenList.Serialize(clients, Here), Here);
        Assert.Equal(clients, parsed.Clients);
        Assert.False(parsed.OtherHost);
        Assert.False(parsed.Rewrite);
    }

    [Fact]
    public void TokenListOfAnotherHostIsDropped()
    {
        var bytes = TokenList.Serialize(new Dictionary<string, string> { ["a"] = "t1" }, Here);
        var parsed = TokenList.Parse(bytes, Here with { HostID = "other" });
        Assert.True(parsed.OtherHost);
        Assert.Empty(parsed.Clients);
    }

    [Fact]
    public void OlderListsAskForARewrite()
    {
        var flat = TokenList.Parse("""{"a":"t1"}"""u8, Here);
        Assert.True(flat.Rewrite);
        Assert.Equal("t1", flat.Clients["a"]);

        var noSmbios = TokenList.Parse("""{"clients":{"a":"t1"},"hostID":"host","machineGuid":"guid"}"""u8, Here);
        Assert.True(noSmbios.Rewrite);

        // Same machine GUID under an older host ID, with no SMBIOS on either side.
        var machine = Here with { SmbiosHash = "" };
        var renamed = TokenList.Parse(Encoding.UTF8.GetBytes("""{"clients":{"a":"t1"},"hostID":"old","machineGuid":"GUID","smbios":""}"""), machine);
        Assert.False(renamed.OtherHost);
        Assert.True(renamed.Rewrite);
    }
}

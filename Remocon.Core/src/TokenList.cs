/*
 * Converts a client name-to-token list to and from UTF-8 JSON and ties it to this machine's
 * identity. Serialize writes the clients under "clients" together with hostID, machineGuid and
 * smbios. Parse accepts either that shape or a bare name-to-token object. It reports whether the
 * list belongs to another host, or whether it should be saved again with identity fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Remocon.Core;

public static class TokenList {
    public readonly record struct Machine(string HostID, string MachineGuid, string SmbiosHash);

    /// <summary>
    /// 検査の結果。
    /// Clients:  復号した「機器の名前→合い言葉」の一覧。中身は入力のコピーではなく新しい map を返す
    /// OtherHost:一覧が他のホストのものと分かった
    /// Rewrite:  機器を識別する情報（機器の ID／ハードの識別子）の入った新しい一覧を保存してよい
    /// </summary>
    public readonly record struct Result(Dictionary<string, string> Clients, bool OtherHost, bool Rewrite);
    public static byte[] Serialize(IReadOnlyDictionary<string, string> clients, Machine machine) {
        var c = new JsonObject();
        // Keys are sorted ordinally, so the same clients always produce the same bytes.
        foreach (var (name, token) in clients.OrderBy(c => c.Key, StringComparer.Ordinal))
            c[name] = token;
        var o = new JsonObject { ["clients"] = c, ["hostID"] = machine.HostID };
        // machineGuid is left out when it is empty, but smbios is always written, even as "".
        if (!string.IsNullOrEmpty(machine.MachineGuid))
            o["machineGuid"] = machine.MachineGuid;
        o["smbios"] = machine.SmbiosHash;

        return JsonSerializer.SerializeToUtf8Bytes(o);
    }

    /// <summary>
    /// 復号した一覧を調べる。</summary>
    ///
    /// <param name="plain">復号した一覧</param>
    /// <param name="machine">この機器の識別情報</param>
    public static Result Parse(ReadOnlySpan<byte> plain, Machine machine) {
        var root = JsonNode.Parse(plain) as JsonObject ?? throw new JsonException("一覧がオブジェクトではありません");
        // A root without a "clients" object is read as a flat name-to-token map. Rewrite is set
        // when that map has entries.
        if (root["clients"] is not JsonObject c) {
            var clients = ToDictionary(root);
            return new Result(clients, false, clients.Count > 0);
        }
        var m = ToDictionary(c);
        var smbios = root["smbios"]?.GetValue<string>();
        var hostID = root["hostID"]?.GetValue<string>();

        if (hostID != null && !string.Equals(hostID, machine.HostID, StringComparison.Ordinal)) {
            // ホストが自分ならこちらで直してよい
            string? mg = root["machineGuid"]?.GetValue<string>();
            // A host counts as the same only when machineGuid matches case-insensitively and
            // neither side has an SMBIOS hash.
            bool sameHost = !string.IsNullOrEmpty(machine.MachineGuid)
                && string.Equals(mg, machine.MachineGuid, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(smbios)
                && machine.SmbiosHash.Length == 0;
            return sameHost
                ? new Result(m, false, true)
                : new Result(new Dictionary<string, string>(), true, false);
        }

        // Example: {"clients":{"a":"x"},"hostID":H} with no smbios gives Rewrite true.
        return new Result(
            m,
            false,
            m.Count > 0
            && (root["machineGuid"] == null && !string.IsNullOrEmpty(machine.MachineGuid)
                || smbios == null));
    }
    private static Dictionary<string, string> ToDictionary(JsonObject obj) {
        var d = new Dictionary<string, string>();

        // A null value throws JsonException.
        foreach (var (k, n) in obj)

            d[k] = n?.GetValue<string>() ?? throw new JsonException("合い言葉が文字ではありません");

        return d;
    }
}

using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using Remocon.Core;
using Remocon.Native;

namespace Remocon.Net;

/// <summary>この機械（とユーザー）の ID と、iPhone に見せる名前</summary>
internal static class HostIdentity
{
    private static readonly Lazy<(string? Uuid, string? MachineGuid, string ID)> identity = new(Read);

    /// <summary>SMBIOS の UUID、なければ MachineGuid から作る、ユーザーごとの ID</summary>
    public static string ID => identity.Value.ID;

    /// <summary>パソコンの名前</summary>
    public static string DisplayName { get; private set; } = Environment.MachineName;

    /// <summary>名前を読み直す。変わったら true</summary>
    public static bool RefreshDisplayName()
    {
        var name = Environment.MachineName;
        if (name == DisplayName) return false;
        DisplayName = name;
        return true;
    }

    /// <summary>登録の一覧がこの機械の物かを見るための識別情報</summary>
    public static TokenList.Machine Machine => new(
        ID, identity.Value.MachineGuid ?? "", RemoconHost.SmbiosHash(identity.Value.Uuid ?? ""));

    /// <summary>ほかのユーザーのセッションで Remocon が動いているか</summary>
    public static bool OtherUsersRunning()
    {
        var mine = Process.GetCurrentProcess().SessionId;
        var others = false;
        foreach (var process in Process.GetProcessesByName("Remocon"))
        {
            using (process)
            {
                try { others |= process.SessionId != mine && process.SessionId != 0; }
                catch (InvalidOperationException) { } // もう終わっていた
            }
        }
        return others;
    }

    private static (string?, string?, string) Read()
    {
        var uuid = SmbiosUuid();
        var machineGuid = MachineGuid();
        string? sid;
        using (var user = WindowsIdentity.GetCurrent()) sid = user.User?.Value;
        var id = RemoconHost.Resolve(uuid, machineGuid, sid, out var source);
        Log.Write(id is null ? "この機械の ID を作れませんでした" : $"この機械の ID は {source} から作りました");
        return (uuid, machineGuid, id ?? "");
    }

    private static string? SmbiosUuid()
    {
        const uint RSMB = 0x52534D42; // 'RSMB'
        var size = Win32.GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (size == 0) return null;
        var raw = new byte[size];
        return Win32.GetSystemFirmwareTable(RSMB, 0, raw, size) == size ? RemoconHost.UuidFromRawSmbios(raw) : null;
    }

    private static string? MachineGuid()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Write("MachineGuid を読めませんでした: " + ex.Message);
            return null;
        }
    }
}

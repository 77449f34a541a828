using System.Runtime.InteropServices;
using System.Text;
using Remocon.Native;

namespace Remocon.Service;

// マウスと、HID のシステム・メディアのキーを無効にする・戻す（サービスの中で LocalSystem として動く）。
internal static class DeviceSwitch
{
    /// <summary>HID のうち止めるもの（System Control と Consumer Control の集まり）</summary>
    private static readonly string[] HidKeys =
    [
        "HID_DEVICE_UP:0001_U:0080", "HID_DEVICE_SYSTEM_CONTROL",
        "HID_DEVICE_UP:000C_U:0001", "HID_DEVICE_SYSTEM_CONSUMER",
    ];

    /// <summary>いま無効でない、つながっているマウスとキーを無効にし、無効にした機器の ID を返す</summary>
    public static List<string> DisableInputDevices(Action<string> log)
    {
        var disabled = new List<string>();
        foreach (var (id, devInst) in Devices(Win32.GUID_DEVCLASS_MOUSE, _ => true)
                     .Concat(Devices(Win32.GUID_DEVCLASS_HIDCLASS, ids => ids.Any(i => HidKeys.Contains(i, StringComparer.OrdinalIgnoreCase)))))
        {
            // A device that is already disabled (by the user or an earlier block) is left alone,
            // so it is not enabled again later.
            if (Win32.CM_Get_DevNode_Status(out var status, out var problem, devInst, 0) == Win32.CR_SUCCESS
                && (status & Win32.DN_HAS_PROBLEM) != 0 && problem == Win32.CM_PROB_DISABLED)
                continue;
            var result = Win32.CM_Disable_DevNode(devInst, Win32.CM_DISABLE_UI_NOT_OK);
            if (result == Win32.CR_SUCCESS)
            {
                disabled.Add(id);
                log($"無効にしました: {id}");
            }
            else log($"無効にできません: {id}（{result}）");
        }
        return disabled;
    }

    /// <summary>無効にした機器を戻す</summary>
    public static void EnableDevices(IEnumerable<string> ids, Action<string> log)
    {
        foreach (var id in ids)
        {
            var result = Win32.CM_Locate_DevNode(out var devInst, id, 0);
            if (result == Win32.CR_SUCCESS) result = Win32.CM_Enable_DevNode(devInst, 0);
            log(result == Win32.CR_SUCCESS ? $"戻しました: {id}" : $"戻せません: {id}（{result}）");
        }
    }

    /// <summary>その種類のつながっている機器のうち、ハードの ID が <paramref name="wanted"/> に合うもの</summary>
    private static List<(string Id, uint DevInst)> Devices(Guid deviceClass, Func<List<string>, bool> wanted)
    {
        var found = new List<(string, uint)>();
        var set = Win32.SetupDiGetClassDevs(deviceClass, null, 0, Win32.DIGCF_PRESENT);
        if (set == Win32.INVALID_HANDLE_VALUE) return found;
        try
        {
            var data = new Win32.SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<Win32.SP_DEVINFO_DATA>() };
            for (uint index = 0; Win32.SetupDiEnumDeviceInfo(set, index, ref data); index++)
            {
                var ids = MultiString(set, ref data, Win32.SPDRP_HARDWAREID)
                    .Concat(MultiString(set, ref data, Win32.SPDRP_COMPATIBLEIDS)).ToList();
                if (!wanted(ids)) continue;
                var buffer = new char[512];
                if (Win32.SetupDiGetDeviceInstanceId(set, ref data, buffer, (uint)buffer.Length, out var length))
                    found.Add((new string(buffer, 0, Math.Max(0, (int)length - 1)), data.DevInst));
            }
        }
        finally
        {
            Win32.SetupDiDestroyDeviceInfoList(set);
        }
        return found;
    }

    /// <summary>REG_MULTI_SZ の値を一つずつに分ける。無ければ空</summary>
    private static IEnumerable<string> MultiString(nint set, ref Win32.SP_DEVINFO_DATA data, uint property)
    {
        Win32.SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, null, 0, out var size);
        if (size == 0) return [];
        var buffer = new byte[size];
        if (!Win32.SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buffer, size, out _)) return [];
        return Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}

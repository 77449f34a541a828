/*
 * Tracks whether the console display is on, and turns it off or wakes it. The constructor hooks
 * OnMessage into the message window and registers for display-state notifications. Each power
 * broadcast updates notified and raises Changed only when the value differs. IsOn combines
 * notified, the registration result and the stored power-off setting through DisplayStateRule.
 */
using System.Runtime.InteropServices;
using Remocon.Core;
using Remocon.Native;
using Remocon.Storage;

namespace Remocon.Power;

// 画面の電気を見る・切る・入れる。
// 状態は GUID_CONSOLE_DISPLAY_STATE の知らせで受ける。
internal sealed class DisplayController
{
    private readonly MessageWindow window;
    // 知らせを頼めなかったときは、読めないとみなす。
    private readonly bool unreadable;
    /// <summary>
    /// Null until the first notification arrives, so a readable but not yet reported state makes
    /// IsOn return null.
    /// </summary>
    private bool? notified;

    public event Action? Changed;

    public DisplayController(MessageWindow window)
    {
        this.window = window;
        // The handler is added before registering, so the state that registering sends at once is
        // not missed.
        window.Add(OnMessage);
        // Registering sends the current state at once, so notified is set soon after.
        unreadable = Win32.RegisterPowerSettingNotification(
            window.Handle, Win32.GUID_CONSOLE_DISPLAY_STATE, Win32.DEVICE_NOTIFY_WINDOW_HANDLE) == 0;
        if (unreadable) Log.Write($"画面の電気の知らせを頼めませんでした: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>画面の電気が入っているか（分からなければ null）</summary>
    public bool? IsOn => DisplayStateRule.DisplayOn(notified, unreadable, SettingsStore.LoadPowerOff());

    /// <summary>画面を消す（自分の窓から SC_MONITORPOWER 2 を送る）</summary>
    public void TurnOff() =>
        Win32.PostMessage(window.Handle, Win32.WM_SYSCOMMAND, Win32.SC_MONITORPOWER, 2);

    /// <summary>動かない、マウスの動きを一つ送って画面を起こす</summary>
    public void TurnOn()
    {
        // A relative move with zero distance wakes the display without shifting the cursor.
        var input = new Win32.INPUT { type = Win32.INPUT_MOUSE, mi = { dwFlags = Win32.MOUSEEVENTF_MOVE } };
        if (Win32.SendInput(1, [input], Marshal.SizeOf<Win32.INPUT>()) != 1)
            Log.Write($"画面を起こせませんでした: {Marshal.GetLastWin32Error()}");
    }

    private bool OnMessage(int msg, nint wParam, nint lParam)
    {
        if (msg != Win32.WM_POWERBROADCAST || wParam != Win32.PBT_POWERSETTINGCHANGE || lParam == 0)
            return false;
        // POWERBROADCAST_SETTING: the setting's GUID, then DataLength, then the DWORD value.
        if (Marshal.PtrToStructure<Guid>(lParam) != Win32.GUID_CONSOLE_DISPLAY_STATE)
            return false;
        // Dimmed (2) still counts as on.
        var on = Marshal.ReadInt32(lParam, 20) != 0;
        // A repeated equal state is still handled, but Changed is not raised.
        if (notified == on) return true;
        notified = on;
        Changed?.Invoke();
        return true;
    }
}

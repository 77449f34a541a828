/*
 * Manages one notification-area icon through Shell_NotifyIcon, drawing it for the current
 * connection state, power state, DPI and taskbar theme. The icon's messages arrive through the
 * shared MessageWindow handler OnMessage. That handler turns clicks into the Clicked event,
 * re-adds the icon when the taskbar is recreated, and redraws on theme or size changes. Apply
 * builds each new image and hands it to the shell, and the added flag decides between NIM_ADD and
 * NIM_MODIFY. The icon handle is owned here and destroyed only after its replacement has been set.
 */
namespace Remocon.UI;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using Remocon.Native;

/// <summary>
/// クリックでメニューパネルを開くタスクバー常駐アイコン。接続状態と電源状態を
/// アイコンの絵で示し、寸法とタスクバーのテーマが変わると描き直す。
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const uint IconId = 1;

    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_CONTEXTMENU = 0x007B;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int WM_DPICHANGED = 0x02E0;
    private const int NIN_SELECT = 0x0400;
    private const int NIN_KEYSELECT = 0x0401;

    private readonly MessageWindow window;
    /// <summary>
    /// Explorer broadcasts this registered message when the taskbar is recreated, and all existing
    /// icons have to be added again.
    /// </summary>
    private readonly uint taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");

    private IntPtr icon;
    private bool added;
    private bool connected;
    /// <summary>
    /// Stays nullable because the caller passes a three-state value through to TrayIconImage.
    /// </summary>
    private bool? powerOn;
    /// <summary>
    /// Stores the pixel size of the last drawn icon, so settings messages only trigger a redraw
    /// when the size really changed.
    /// </summary>
    private int currentSize;

    public event Action? Clicked;

    public TrayIcon(MessageWindow window)
    {
        this.window = window;
        window.Add(OnMessage);
    }

    public void Show() => Apply(add: true);

    /// <summary>接続状態・電源状態を反映する。変化がなければ触らない</summary>
    public void Update(bool connected, bool? powerOn)
    {
        // Skipping only happens once the icon has been added, so an earlier failed add is retried
        // on the next update.
        if (this.connected == connected && this.powerOn == powerOn && added)
            return;

        this.connected = connected;
        this.powerOn = powerOn;
        Apply(add: !added);
    }

    /// <summary>常駐表示の実寸を返す。OS が居場所を持たないときは null</summary>
    public Win32.RECT? Bounds()
    {
        var id = new Win32.NOTIFYICONIDENTIFIER
        {
            cbSize = Marshal.SizeOf<Win32.NOTIFYICONIDENTIFIER>(),
            hWnd = window.Handle,
            uID = IconId,
        };
        // A zero HRESULT means success; any other result gives null, and callers then skip
        // placement or use a fallback.
        return Win32.Shell_NotifyIconGetRect(in id, out var rect) == 0 ? rect : null;
    }

    private int CurrentSize()
    {
        // 常駐表示が置かれているモニタの DPI での小アイコン寸法
        var rect = Bounds() ?? new Win32.RECT { Left = 0, Top = 0, Right = 1, Bottom = 1 };
        // Without icon bounds, a 1×1 rectangle at the origin is used to pick the nearest monitor.
        IntPtr monitor = Win32.MonitorFromRect(rect, 2 /* MONITOR_DEFAULTTONEAREST */);
        // Example: at 144 DPI the per-DPI small-icon metric is used directly. The Max call keeps
        // the size at least 16 pixels.
        if (monitor != 0
            && Win32.GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out _) == 0)
            return Math.Max(16, Win32.GetSystemMetricsForDpi(Win32.SM_CXSMICON, dpiX));

        return Math.Max(16, Win32.GetSystemMetrics(Win32.SM_CXSMICON));
    }

    private void Apply(bool add)
    {
        int size = CurrentSize();
        currentSize = size;

        // The new image is created before the shell call, so the old handle stays valid until the
        // shell has been given the replacement.
        IntPtr newIcon = TrayIconImage.CreateIcon(size, connected, powerOn, IsTaskbarDark());

        var data = new Win32.NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATA>(),
            hWnd = window.Handle,
            uID = IconId,
            uFlags = Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP | Win32.NIF_SHOWTIP,
            uCallbackMessage = CallbackMessage,
            hIcon = newIcon,
            // ツールチップの説明文字列
            szTip = TrayIconImage.Description(connected, powerOn),
            szInfo = "",
            szInfoTitle = "",
        };

        if (add)
        {
            added = Win32.Shell_NotifyIcon(Win32.NIM_ADD, ref data);
            // Version 4 makes the shell send NIN_SELECT and NIN_KEYSELECT codes in the low word of
            // lParam. It is only requested when the add succeeded.
            data.uVersion = Win32.NOTIFYICON_VERSION_4;
            if (added)
                Win32.Shell_NotifyIcon(Win32.NIM_SETVERSION, ref data);
        }
        else
        {
            Win32.Shell_NotifyIcon(Win32.NIM_MODIFY, ref data);
        }

        // The previous icon is destroyed only after the shell has been given the new one.
        if (icon != 0)
            Win32.DestroyIcon(icon);
        icon = newIcon;
    }

    private bool OnMessage(int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == CallbackMessage)
        {
            // Under version 4 the low word of lParam carries the event. Left-click selection,
            // keyboard selection and the context-menu event all raise the same Clicked event.
            int code = (int)(lParam & 0xFFFF);
            if (code is WM_CONTEXTMENU or NIN_SELECT or NIN_KEYSELECT)
                Clicked?.Invoke();
            // Returning true marks the callback as consumed, while the other branches return false
            // so other handlers still see shared messages.
            return true;
        }

        if (msg == taskbarCreated)
        {
            // Explorer の再起動でアイコンが消えたので付け直す
            added = false;
            // Resetting added first forces NIM_ADD, because the recreated taskbar no longer has
            // this icon.
            Apply(add: true);
            return false;
        }

        // テーマの変化で明るさを選び直す
        bool themed = msg == WM_SETTINGCHANGE
                      && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet";
        // A theme change redraws unconditionally, because IsTaskbarDark may now give a different
        // result even at the same size.
        if (themed)
        {
            Apply(add: !added);
            return false;
        }

        // 寸法が変わったときだけ描き直す
        bool resized = msg is WM_SETTINGCHANGE or WM_DISPLAYCHANGE or WM_DPICHANGED;
        // CurrentSize is recomputed and compared with the stored size, so display and DPI messages
        // that don't change the icon size are ignored.
        if (resized && CurrentSize() != currentSize)
            Apply(add: !added);

        return false;
    }

    private static bool IsTaskbarDark()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing value, a non-integer value or 0 all count as a dark taskbar; only a nonzero
        // integer counts as light.
        return key?.GetValue("SystemUsesLightTheme") is not int light || light == 0;
    }

    public void Dispose()
    {
        if (added)
        {
            var data = new Win32.NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATA>(),
                hWnd = window.Handle,
                uID = IconId,
                szTip = "",
                szInfo = "",
                szInfoTitle = "",
            };
            // Only hWnd and uID identify the icon for NIM_DELETE. The other fields are left empty.
            Win32.Shell_NotifyIcon(Win32.NIM_DELETE, ref data);
            added = false;
        }

        if (icon != 0)
        {
            // The handle is set to zero after destruction, so a second Dispose doesn't destroy it
            // again.
            Win32.DestroyIcon(icon);
            icon = 0;
        }
    }
}

/*
 * Connects the tray icon to a lazily created status panel and keeps both in step with connection,
 * Bluetooth, display and login-item state. Tray clicks go through TogglePanel. OpenPanel refreshes
 * the Bluetooth state, builds the view and window once, shows the window off-screen and then moves
 * it beside the icon on the taskbar's edge. Refresh pushes the current state into the tray icon
 * and into the shared StatusPanelModel that the view renders. The login toggle writes or removes a
 * per-user Run registry value and then refreshes.
 */
namespace Remocon.UI;

using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Remocon.Core;
using Remocon.Native;
using Remocon.Power;
using Remocon.Service;

internal sealed class StatusMenuController : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Remocon";

    private readonly TrayIcon trayIcon;
    private readonly BluetoothController bluetooth;
    private readonly DisplayController display;
    private readonly Action onQuit;
    private readonly Func<bool> isPowerOff;

    private RemoconPanel? panel;
    private StatusPanelView? view;
    private bool isConnected;
    /// <summary>
    /// Set for the whole awaited part of OpenPanel, so repeated clicks during the Bluetooth refresh
    /// don't start a second open.
    /// </summary>
    private bool opening;
    private readonly StatusPanelModel model = new();
    /// <summary>
    /// Time of the last real hide, used by TogglePanel to swallow a click that arrives right after
    /// a deactivation close.
    /// </summary>
    private DateTime lastClosed = DateTime.MinValue;

    public StatusMenuController(
        MessageWindow window, BluetoothController bluetooth, DisplayController display,
        Func<bool> isPowerOff, Action onQuit)
    {
        this.isPowerOff = isPowerOff;
        this.bluetooth = bluetooth;
        this.display = display;
        this.onQuit = onQuit;
        trayIcon = new TrayIcon(window);
        trayIcon.Clicked += TogglePanel;
        trayIcon.Show();
        Refresh();
    }

    public bool IsConnected
    {
        get => isConnected;
        set
        {
            isConnected = value;
            Refresh();
        }
    }

    public bool IsHidden
    {
        get => model.IsHidden;
        set
        {
            // Unlike IsConnected, setting the same value here does nothing, so no redundant
            // Refresh runs.
            if (model.IsHidden == value)
                return;
            model.IsHidden = value;
            Refresh();
        }
    }

    /// <summary>
    /// The tray icon receives the combined on state from MenuIconRule. The model receives the
    /// individual flags, and the view only exists after the panel has been opened once.
    /// </summary>
    public void Refresh()
    {
        trayIcon.Update(
            isConnected,
            MenuIconRule.IsOn(isPowerOff(), bluetooth.IsPoweredOn, display.IsOn));
        model.IsConnected = isConnected;
        model.BluetoothOn = bluetooth.IsPoweredOn;
        model.LoginEnabled = IsLoginEnabled();
        view?.Update(model);
    }

    /// <summary>
    /// Example: clicking the tray icon while the panel is open deactivates the panel first, which
    /// records lastClosed. When the click arrives 0.1 s later it falls inside the 0.3 s window and
    /// is ignored, so the panel stays closed.
    /// </summary>
    private void TogglePanel()
    {
        if (panel?.IsVisible == true)
        {
            ClosePanel();
            return;
        }

        // タスクバーのボタンでパネルを閉じたときも deactivate が先に走って
        // 閉じてしまう。直前まで開いていたなら今回のクリックは閉じる操作として扱う。
        if ((DateTime.UtcNow - lastClosed).TotalSeconds <= 0.3)
            return;

        OpenPanel();
    }

    /// <summary>
    /// Because this method is async void, the finally block is what clears opening, even if the
    /// refresh or Show throws.
    /// </summary>
    private async void OpenPanel()
    {
        if (opening)
            return;
        opening = true;

        try
        {
            // 開く前に状態を取り直して外部での変更に追従する
            await bluetooth.RefreshAsync();
            Refresh();

            // The view and window are created once and then reused, and each later open only shows
            // and places the existing window.
            if (panel is null)
            {
                view = new StatusPanelView(model, ToggleLoginItem, onQuit);
                panel = new RemoconPanel(view);
                panel.Deactivated += (_, _) => ClosePanel();
                panel.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        e.Handled = true;
                        onQuit();
                    }
                };
                // Placement is deferred to Loaded priority so it runs after the window has relaid
                // itself out for the new DPI, using its updated ActualWidth and ActualHeight.
                panel.DpiChanged += (_, _) => panel.Dispatcher.BeginInvoke(
                    () => { if (panel.IsVisible) Place(panel); },
                    DispatcherPriority.Loaded);
            }

            // The panel may have been opened again during the await, so this check stops a second
            // Show and Place.
            if (panel.IsVisible)
                return;

            // 描画して寸法を確定させる。ちらつかないよう画面外から入れてから置く
            panel.Left = -10000;
            panel.Top = -10000;
            panel.Show();
            // Place needs the real ActualWidth and ActualHeight, which exist only after Show.
            // Showing at -10000 first keeps the unplaced window out of view.
            Place(panel);
            panel.Activate();
            // Activate alone may not bring a tray-launched window to the foreground, so the native
            // call follows it.
            Win32.SetForegroundWindow(new WindowInteropHelper(panel).Handle);
        }
        finally
        {
            opening = false;
        }
    }

    /// <summary>パネルを常駐表示の脇、作業域の内側へ置く</summary>
    private void Place(RemoconPanel window)
    {
        // Every value below is in physical pixels: the icon and work-area rectangles come from
        // Win32, and the window size is scaled by the monitor DPI.
        IntPtr panelHandle = new WindowInteropHelper(window).Handle;
        if (trayIcon.Bounds() is not { } icon)
            return;

        IntPtr monitor = Win32.MonitorFromRect(icon, 2 /* MONITOR_DEFAULTTONEAREST */);
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(monitor, ref info))
            return;

        uint hr = Win32.GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out _);
        // Example: 144 DPI gives a scale of 1.5, so the 8-unit gap becomes 12 pixels. If the query
        // fails, the scale stays at 1.0.
        double dpi = hr == 0 ? dpiX / 96.0 : 1.0;

        double width = window.ActualWidth * dpi;
        double height = window.ActualHeight * dpi;
        // 影分の余白を物理で持つ
        double shadow = RemoconPanel.ShadowMargin * dpi;
        double gap = 8 * dpi;

        Win32.RECT work = info.rcWork;
        double centerX = (icon.Left + icon.Right) / 2.0;
        double centerY = (icon.Top + icon.Bottom) / 2.0;

        // タスクバーのある辺に合わせてアイコンの脇へ置く
        double x, y;
        // Left and right taskbars center the panel vertically on the icon; top, bottom and unknown
        // edges center it horizontally.
        switch (TaskbarEdge())
        {
            case AbeTop:
                x = centerX - width / 2;
                y = Math.Max(icon.Bottom, work.Top) - shadow + gap;
                break;
            case AbeLeft:
                x = Math.Max(icon.Right, work.Left) - shadow + gap;
                y = centerY - height / 2;
                break;
            case AbeRight:
                x = Math.Min(icon.Left, work.Right) - width + shadow - gap;
                y = centerY - height / 2;
                break;
            default:
                x = centerX - width / 2;
                y = Math.Min(icon.Top, work.Bottom) - height + shadow - gap;
                break;
        }

        // The clamp keeps the visible body at least gap pixels inside the work area even when the
        // icon is near a corner.
        x = Math.Clamp(x, work.Left - shadow + gap, work.Right - width + shadow - gap);
        y = Math.Clamp(y, work.Top - shadow + gap, work.Bottom - height + shadow - gap);

        // SWP_NOSIZE keeps the current size, SWP_NOACTIVATE leaves focus as it is, and
        // HWND_TOPMOST keeps the panel above the taskbar.
        Win32.SetWindowPos(
            panelHandle, Win32.HWND_TOPMOST,
            (int)Math.Round(x), (int)Math.Round(y),
            0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// These match the edge codes that ABM_GETTASKBARPOS reports in uEdge.
    /// </summary>
    private const uint AbeLeft = 0;
    private const uint AbeTop = 1;
    private const uint AbeRight = 2;
    private const uint AbeBottom = 3;

    private static uint TaskbarEdge()
    {
        var data = new Win32.APPBARDATA { cbSize = (uint)Marshal.SizeOf<Win32.APPBARDATA>() };
        // A zero result means the position is unavailable, and the caller then treats the taskbar
        // as being on the bottom edge.
        var result = Win32.SHAppBarMessage(Win32.ABM_GETTASKBARPOS, ref data);
        // フルスクリーンなどで情報を出せないときは下端とみなす
        return result == 0 ? AbeBottom : data.uEdge;
    }

    private void ClosePanel()
    {
        if (panel?.IsVisible == true)
        {
            // lastClosed is only updated when a visible panel actually hides, so a call on a
            // hidden panel doesn't start the 0.3 s window.
            lastClosed = DateTime.UtcNow;
            panel.Hide();
        }
    }

    private static bool IsLoginEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // The login item counts as enabled only if the value exists and is a string.
        return key?.GetValue(RunValue) is string;
    }

    private void ToggleLoginItem()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (IsLoginEnabled())
            {
                // Passing false means a value that is already missing doesn't throw.
                key.DeleteValue(RunValue, false);
            }
            else
            {
                // The installed copy is preferred when it exists, and otherwise the running
                // executable's path is registered.
                string exe = File.Exists(Installer.InstalledExe)
                    ? Installer.InstalledExe
                    : Environment.ProcessPath!;
                // The path is quoted so spaces survive, and the trailing login argument tells the
                // startup run apart from a manual launch.
                key.SetValue(RunValue, $"\"{exe}\" login");
            }
        }
        catch (Exception e) when (
            e is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Write("ログイン時に起動の切り替えに失敗: " + e.Message);
        }

        // Runs even after a logged failure, so the panel shows what the registry actually holds.
        Refresh();
    }

    public void Dispose()
    {
        // The panel is closed before the tray icon is removed.
        panel?.Close();
        trayIcon.Dispose();
    }
}

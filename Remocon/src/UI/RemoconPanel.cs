/*
 * Wraps content in a borderless, transparent, topmost window that sizes to the content plus a
 * margin of 28 on every side for shadows, and marks the native window as a tool window once its
 * handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Remocon.Native;

namespace Remocon.UI;

/// <summary>
/// 常駐パネルの共通枠。
/// 枠のない透明な最前面の窓で、中身の周りに影のぶんの余白を取る。
/// ツールウィンドウにして、タスクバーと Alt+Tab には出さない。
/// </summary>
internal class RemoconPanel : Window
{
    /// <summary>中身の周りに取る、影を描くための余白。</summary>
    public const double ShadowMargin = 28;

    public RemoconPanel(
        UIElement content
    )
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // For example, a 340-wide card gives a 396-wide window.
        Content = new Border { Child = content, Padding = new Thickness(ShadowMargin), Background = Brushes.Transparent };

        SourceInitialized += (_, _) =>
        {
            // The native handle first exists at SourceInitialized; the change sets
            // WS_EX_TOOLWINDOW and clears WS_EX_APPWINDOW while keeping the other extended style
            // bits.
            var h = new WindowInteropHelper(this).Handle;
            var current = Win32.GetWindowLongPtr(h, Win32.GWL_EXSTYLE);
            Win32.SetWindowLongPtr(h, Win32.GWL_EXSTYLE,
                (current | Win32.WS_EX_TOOLWINDOW) & ~Win32.WS_EX_APPWINDOW);
        };
    }
}

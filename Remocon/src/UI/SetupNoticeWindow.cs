/*
 * Shows the setup notice card centred and activated, and treats Enter and Esc like the close
 * button: it marks the key handled and calls the same onClose action.
 */
using System.Windows;
using System.Windows.Input;
using Remocon.Native;

namespace Remocon.UI;

/// <summary>
/// 準備できなかったときの理由と次の一手を告げるカード（`SetupNoticeView`）を
/// 画面の中央に浮かべる枠。Enter か Esc で閉じる。
/// </summary>
internal sealed class SetupNoticeWindow : RemoconPanel
{
    private readonly Action onClose;

    public SetupNoticeWindow(
        SetupNoticeView.Kind kind,
        Action onClose
    ) : base(new SetupNoticeView(kind, onClose))
    {
        this.onClose = onClose;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowActivated = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            // The window does not close itself; onClose decides what happens.
            this.onClose();
        }
    }
}

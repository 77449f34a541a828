/*
 * Hosts the pairing card in a centred, activated panel and turns both Esc and an ordinary close
 * into the caller's cancel action, while CloseQuietly lets the owner close it without that report.
 */
using System.Windows;
using System.Windows.Input;
using Remocon.Native;

namespace Remocon.UI;

/// <summary>
/// ペアリングの番号カード（`PairingCodeView`）を画面の中央に浮かべる枠。
/// Esc で取りやめ、閉じたときも取りやめを告げる（`CloseQuietly` を除く）。
/// </summary>
internal sealed class PairingWindow : RemoconPanel
{
    private readonly Action onCancel;
    private bool closingQuietly;
    private bool closed;

    public PairingWindow(
        string name,
        string code,
        Action onCancel
    ) : base(new PairingCodeView(name, code, onCancel))
    {
        this.onCancel = onCancel;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowActivated = true;

        Closed += (_, _) =>
        {
            closed = true;
            // Only a close started by CloseQuietly skips onCancel; any other close reports it.
            if (!closingQuietly)
            {
                this.onCancel();
            }
        };
    }

    /// <summary>
    /// 取りやめを告げずに閉じる。
    /// </summary>
    public void CloseQuietly()
    {
        // Returns early once the window has closed or a quiet close is under way, so this method
        // calls Close at most once.
        if (closed || closingQuietly)
        {
            return;
        }
        closingQuietly = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Esc only reports the cancel; closing is left to whoever handles onCancel.
            onCancel();
        }
    }
}

/*
 * Creates a hidden, zero-size popup window from a WPF HwndSource and passes each message it
 * receives to handlers in the order they were added. The first handler that returns true marks the
 * message handled and stops the walk. Dispose removes the hook before disposing the source.
 */
using System.Windows.Interop;

namespace Remocon.Native;

// 知らせを受けるための見えない窓。Windows Forms を持ち込まず、WPF の HwndSource で作る。
internal sealed class MessageWindow : IDisposable
{
    public const string WindowName = "RemoconMessageWindow";
    public const string QuitMessageName = "com.tortelio.Remocon.Quit";

    private readonly HwndSource source;
    public nint Handle => source.Handle;

    // 届いた知らせを順に渡す先。どれかが受けたらそこで止める。
    private readonly List<Func<int, nint, nint, bool>> handlers = [];

    public MessageWindow()
    {
        var parameters = new HwndSourceParameters(WindowName)
        {
            Width = 0,
            Height = 0,
            // 画面の外に置く。
            PositionX = -32000,
            PositionY = -32000,
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            // タスクバーに載せない。
            ExtendedWindowStyle = Win32.WS_EX_TOOLWINDOW,
        };
        source = new HwndSource(parameters);
        source.AddHook(Hook);
    }

    public void Add(Func<int, nint, nint, bool> handler) => handlers.Add(handler);

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        foreach (var handler in handlers)
            if (handler(msg, wParam, lParam)) { handled = true; break; }
        // Returns 0 whether or not a handler took the message, so only the handled flag tells WPF
        // to stop further processing.
        return 0;
    }

    public void Dispose()
    {
        source.RemoveHook(Hook);
        source.Dispose();
    }
}

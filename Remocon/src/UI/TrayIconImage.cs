/*
 * Draws the tray icon as ARGB pixels from rectangles laid out on a 16×16 grid and scaled to the
 * requested size, then wraps them in a Win32 icon handle. Pixels picks the knob shape from the
 * power state, the alpha from the connection state and the colour from the taskbar theme.
 * CreateIcon copies that array into a 32-bit color bitmap plus an all-zero mask and builds the
 * icon from them.
 */
using System.Runtime.InteropServices;
using Remocon.Native;

namespace Remocon.UI;

/// 状態を、タスクトレイのアイコンの絵にする（16×16 のドットを拡大したもの）。
///
/// 四角い枠は両方の状態に同じ形で置く。
/// 電気の入り・切りは、つまみの**形**と位置で区別する。
/// つながっていないときは薄く塗る。
internal static class TrayIconImage
{
    /// <summary>
    /// A filled rectangle in 16-grid units: origin X, Y and size W, H.
    /// </summary>
    private readonly record struct Cell(int X, int Y, int W, int H);

    /// 枠は常に置く。
    private static readonly Cell[] Frame =
    [
        new(3, 4, 10, 1), new(2, 5, 1, 1), new(13, 5, 1, 1),
        new(1, 6, 1, 4), new(14, 6, 1, 4),
        new(2, 10, 1, 1), new(13, 10, 1, 1), new(3, 11, 10, 1),
    ];

    /// つまみ（電気が入っているときは右に詰まった形、切っているときは左に中抜きの形）
    private static readonly Cell[] KnobOn = [new(10, 6, 2, 1), new(9, 7, 4, 2), new(10, 9, 2, 1)];
    private static readonly Cell[] KnobOff = [new(4, 6, 2, 1), new(3, 7, 1, 2), new(6, 7, 1, 2), new(4, 9, 2, 1)];

    /// ドットの絵（ARGB）
    public static uint[] Pixels(int size, bool connected, bool? powerOn, bool darkTaskbar)
    {
        // An unknown (null) power state is drawn as off.
        var on = powerOn == true;
        var alpha = connected ? 0xFFu : 0x66u;
        // The shape is white on a dark taskbar and black otherwise.
        var background = darkTaskbar ? 0xFFFFFFu : 0u;
        // For example, connected on a dark taskbar gives 0xFFFFFFFF and disconnected on a light
        // one gives 0x66000000; pixels never painted stay 0, which is fully transparent.
        var paint = alpha << 24 | background; // 32bitDIB の ARGB
        var pixels = new uint[size * size];
        var scale = size / 16.0;
        foreach (var cell in Frame.Concat(on ? KnobOn : KnobOff))
        {
            // Both edges are scaled and rounded separately, so neighbouring cells still meet; at
            // size 32 (scale 2) the cell (3,4,10,1) covers x 6 to 25 and y 8 to 9.
            var x0 = (int)Math.Round(cell.X * scale);
            var y0 = (int)Math.Round(cell.Y * scale);
            var x1 = (int)Math.Round((cell.X + cell.W) * scale);
            var y1 = (int)Math.Round((cell.Y + cell.H) * scale);
            for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                pixels[y * size + x] = paint;
        }
        return pixels;
    }

    /// HICON を作る
    public static nint CreateIcon(int size, bool connected, bool? powerOn, bool darkTaskbar)
    {
        var pixels = Pixels(size, connected, powerOn, darkTaskbar);
        var color = Marshal.AllocHGlobal(pixels.Length * 4);
        var mask = Marshal.AllocHGlobal(size * size / 8 + size * 2);
        try
        {
            // Marshal.Copy has no uint overload; the int cast keeps the same bits.
            Marshal.Copy(pixels.Select(p => (int)p).ToArray(), 0, color, pixels.Length);
            // 1bpp のマスクはすべて 0
            var invisible = new byte[size * size / 8 + size * 2];
            Marshal.Copy(invisible, 0, mask, invisible.Length);
            // CreateIconIndirect copies both bitmaps, so they are deleted right after, and the
            // returned icon handle belongs to the caller.
            var colorBitmap = Win32.CreateBitmap(size, size, 1, 32, color);
            var maskBitmap = Win32.CreateBitmap(size, size, 1, 1, mask);
            var info = new Win32.ICONINFO { fIcon = 1, hbmColor = colorBitmap, hbmMask = maskBitmap };
            var icon = Win32.CreateIconIndirect(ref info);
            Win32.DeleteObject(colorBitmap);
            Win32.DeleteObject(maskBitmap);
            return icon;
        }
        finally
        {
            // The unmanaged buffers are freed in finally, even if icon creation throws.
            Marshal.FreeHGlobal(color);
            Marshal.FreeHGlobal(mask);
        }
    }

    /// トレイの説明文
    public static string Description(bool connected, bool? powerOn) =>
        $"Remocon: {(connected ? "つながっている" : "待機中")}・{(powerOn == true ? "ON" : "OFF")}";
}

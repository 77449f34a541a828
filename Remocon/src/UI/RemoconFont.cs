using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Remocon.UI;

/// <summary>画面の字の形。どの Windows にもある字体を使う</summary>
internal static class RemoconFont
{
    /// <summary>本文の字（かな・漢字）</summary>
    public static readonly FontFamily Dot = new("Yu Gothic UI, Meiryo UI, Segoe UI");

    /// <summary>ON・OFF や番号の字（幅のそろった字）</summary>
    public static readonly FontFamily Pixel = new("Consolas, Courier New");

    public static TextBlock Text(string text, FontFamily font, double size, Color color)
    {
        var block = new TextBlock();
        Apply(block, text, font, size, color);
        return block;
    }

    public static void Apply(TextBlock block, string text, FontFamily font, double size, Color color)
    {
        block.Text = text;
        block.FontFamily = font;
        block.FontSize = size;
        block.Foreground = new SolidColorBrush(color);
    }

    /// <summary>字の真下に、ぼかさない影を offset だけずらして付ける</summary>
    public static TextBlock HardShadow(TextBlock block, Color color, double offset)
    {
        block.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(color.R, color.G, color.B),
            Opacity = color.A / 255.0,
            BlurRadius = 0,
            ShadowDepth = offset,
            Direction = 270,
        };
        return block;
    }
}

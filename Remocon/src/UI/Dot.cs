/*
 * Makes an 8×8 filled circle in the given color, centred vertically so it lines up with the text
 * beside it in a status row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Remocon.UI;

/// <summary>状態の行に打つ丸い点。</summary>
internal static class Dot
{
    public static Ellipse Make(Color color) => new()
    {
        Width = 8,
        Height = 8,
        Fill = new SolidColorBrush(color),
        VerticalAlignment = VerticalAlignment.Center
    };
}

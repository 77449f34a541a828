/*
 * Builds a fixed-width card as a one-cell Grid: a rounded PuffySurface backdrop fills the cell and
 * the content sits over it inside padding, so the card's height follows the content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remocon.UI;

/// <summary>
/// カードの器。角丸のぷっくりした下地（`PuffySurface`）を敷き、その上に内側の
/// 余白を取って中身を置く。状態パネル・ペアリングの番号・準備の通知が共有する。
/// </summary>
internal class Card : Grid
{
    public Card(double width, UIElement content)
    {
        Width = width;
        // Added first, so it draws beneath the padded content that shares the same cell.
        Children.Add(new PuffySurface
        {
            CornerRadius = 32,
            Fill = Palette.Card,
            Highlight = new PuffySurface.Band(Palette.White, 5),
            Shade = new PuffySurface.Band(Palette.CardShade, 7),
            Drop = new PuffySurface.Band(Palette.CardDrop, 9),
            FloorShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.WarmShadow, 0.3), 22, 14)
        });
        Children.Add(new Border
        {
            Padding = new Thickness(22, 22, 22, 24),
            Child = content
        });
    }
}

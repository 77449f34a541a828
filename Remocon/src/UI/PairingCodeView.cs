/*
 * Lays out the pairing card as a vertical stack inside a 340-wide Card: a heading, a guide naming
 * the target, one well-shaped square per character of the code, a fixed expiry note, and a cancel
 * button wired to the caller's action. The public constructor creates the stack and passes it
 * through the private one, so the same panel can go to the base constructor and then be filled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Remocon.UI;

/// <summary>
/// ペアリングの番号を告げるカード。見出し、入力の案内、番号、消えるまでの時間、
/// やめるボタンを並べる。
/// </summary>
internal sealed class PairingCodeView : Card
{
    public PairingCodeView(
        string name,
        string code,
        Action onCancel
    )
        : this(new StackPanel(), name, code, onCancel)
    {
    }

    private PairingCodeView(
        StackPanel stack,
        string name,
        string code,
        Action onCancel
    ) : base(340, stack)
    {
        var title = RemoconFont.Text("iPhone を とうろく", RemoconFont.Dot, 18, Palette.Title);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 0, 0, 16);
        stack.Children.Add(title);

        var guide = RemoconFont.Text(
            $"「{name}」の Remocon に\nこの ばんごうを いれてね",
            RemoconFont.Dot,
            13,
            Palette.Subtext
        );
        guide.TextAlignment = TextAlignment.Center;
        guide.TextWrapping = TextWrapping.Wrap;
        guide.HorizontalAlignment = HorizontalAlignment.Center;
        guide.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // Block line height fixes each line at the font's line spacing times the size 13, plus 4,
        // so the two guide lines keep an even, slightly loose gap.
        guide.LineHeight = RemoconFont.Dot.LineSpacing * 13 + 4;
        guide.Margin = new Thickness(0, 0, 0, 16);
        stack.Children.Add(guide);

        // 番号。一字ずつ枡（54×64・間 10・丸み 14）に収める。
        var board = new StackPanel { Orientation = Orientation.Horizontal };
        board.HorizontalAlignment = HorizontalAlignment.Center;
        board.Margin = new Thickness(0, 0, 0, 16);
        for (var i = 0; i < code.Length; i++)
        {
            // Every square after the first gets a left margin of 10; a four-character code takes
            // 4×54 + 3×10 = 246 of the 296 left inside the card's 22 padding on each side.
            var square = new Grid { Width = 54, Height = 64, Margin = new Thickness(i == 0 ? 0 : 10, 0, 0, 0) };
            square.Children.Add(new PuffySurface
            {
                CornerRadius = 14,
                Fill = Palette.Well,
                InnerShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.WellShadow, 0.38), 8, 5),
                Lip = new PuffySurface.Band(Palette.White, 2)
            });
            var digit = RemoconFont.Text(code[i].ToString(), RemoconFont.Pixel, 24, Palette.Title);
            digit.HorizontalAlignment = HorizontalAlignment.Center;
            digit.VerticalAlignment = VerticalAlignment.Center;
            square.Children.Add(digit);
            board.Children.Add(square);
        }

        // 読み上げでは数字を一つずつ区切って読ませる。
        AutomationProperties.SetName(board, "ばんごう " + string.Join(" ", code.ToCharArray()));
        stack.Children.Add(board);

        var countdown = RemoconFont.Text("2 ふん たつと きえます", RemoconFont.Dot, 12, Palette.Subtext);
        countdown.HorizontalAlignment = HorizontalAlignment.Center;
        countdown.Margin = new Thickness(0, 0, 0, 18);
        stack.Children.Add(countdown);

        // The button calls onCancel directly; this card does not close any window itself.
        stack.Children.Add(new PuffyButton("やめる", onCancel));
    }
}

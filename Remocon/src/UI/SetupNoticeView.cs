/*
 * Builds the setup notice card: the kind picks a pair of heading and message texts, which are
 * stacked above a close button that calls the caller's action directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remocon.UI;

/// <summary>
/// 準備できなかったときの見出しと説明、閉じるボタンを並べるカード。
/// </summary>
internal sealed class SetupNoticeView : Card
{
    public enum Kind
    {
        WithoutService = 0,
        Failed = 1,
        OtherUserRunning = 2
    }

    /// <summary>
    /// The stack is created here and passed through the private constructor, so it can serve as the
    /// base's content and also be filled below.
    /// </summary>
    public SetupNoticeView(
        Kind kind,
        Action onClose
    ) : this(new StackPanel(), kind, onClose)
    {
    }

    private SetupNoticeView(
        StackPanel stack,
        Kind kind,
        Action onClose
    ) : base(340, stack)
    {
        // WithoutService and OtherUserRunning have their own texts; Failed and any other value
        // fall to the default pair.
        var (heading, message) = kind switch
        {
            Kind.WithoutService => (
                "じゅんびを しませんでした",
                "POWER を オフに しても\nマウスなどは とまりません\nじゅんびを するときは もう いちど\nひらいて「はい」を おしてね"
            ),
            Kind.OtherUserRunning => (
                "いれかえ できませんでした",
                "ほかの ユーザーの Remocon が\nうごいています\nとじてから もう いちど ひらいてね"
            ),
            _ => (
                "じゅんびが できませんでした",
                "もう いちど ひらいてね"
            )
        };

        var title = RemoconFont.Text(heading, RemoconFont.Dot, 18, Palette.Title);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 0, 0, 16);
        stack.Children.Add(title);

        var body = RemoconFont.Text(message, RemoconFont.Dot, 13, Palette.Subtext);
        body.TextAlignment = TextAlignment.Center;
        body.TextWrapping = TextWrapping.Wrap;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        body.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // Same block line height as the pairing guide, the font's line spacing times 13 plus 4, so
        // messages of several lines keep even gaps.
        body.LineHeight = RemoconFont.Dot.LineSpacing * 13 + 4;
        body.Margin = new Thickness(0, 0, 0, 18);
        stack.Children.Add(body);

        stack.Children.Add(new PuffyButton("とじる", onClose));
    }
}

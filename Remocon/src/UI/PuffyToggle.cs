/*
 * Draws a 100×44 switch as a recessed groove with a 56×36 thumb that sits at either a left or a
 * right stop. Apply is the single path for state: the constructor calls it without animation and
 * the IsOn setter with animation. It rebuilds the thumb and the groove label, tells automation
 * clients when the value changed, and moves the thumb. A click never changes the state; it only
 * passes the opposite value to onToggle, so the owner must set IsOn for the switch to move.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Remocon.UI;

/// <summary>
/// もちもちスイッチ。溝の上をつまみが左右に動き、OFF は灰・ON は赤のつまみになる。
/// </summary>
internal sealed class PuffyToggle : PressableBase
{
    private const double ToggleWidth = 100;
    private const double ToggleHeight = 44;
    private const double Inset = 4;
    private const double ThumbWidth = 56;
    private const double ThumbHeight = 36;

    private readonly Action<bool> onToggle;
    private readonly Grid thumbHolder;
    private readonly TranslateTransform thumbMove;
    private readonly TextBlock grooveText;
    private bool isOn;

    public PuffyToggle(
        bool isOn,
        string accessibilityName,
        Action<bool> onToggle
    ) : base(1)
    {
        thumbHolder = new Grid
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        thumbMove = new TranslateTransform();
        grooveText = new TextBlock();

        this.onToggle = onToggle;
        Width = ToggleWidth;
        Height = ToggleHeight;

        Children.Add(new PuffySurface
        {
            CornerRadius = 22,
            Fill = Palette.Well,
            InnerShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.WellShadow, 0.38), 6, 4),
            Lip = new PuffySurface.Band(Palette.White, 2)
        });
        grooveText.VerticalAlignment = VerticalAlignment.Center;
        grooveText.TextAlignment = TextAlignment.Center;
        Children.Add(grooveText);

        // つまみは左端から始め、`thumbMove` で左右に動かす。
        thumbHolder.Margin = new Thickness(Inset, 0, 0, 0);
        thumbHolder.RenderTransform = thumbMove;
        Children.Add(thumbHolder);

        AutomationProperties.SetName(this, accessibilityName);
        // Runs only when IsEnabled changes, dimming the switch to 60% while disabled.
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.6;

        // isOn is still false here, so an initial true counts as a change and tries to raise an
        // automation event; the null-conditional call covers the case where no peer exists yet.
        Apply(isOn, animated: false);
    }

    public bool IsOn
    {
        get => isOn;
        set => Apply(value, animated: true);
    }

    protected override void OnClick() => onToggle(!isOn);

    /// <summary>支援技術に渡すトグルの状態。</summary>
    protected override bool? ToggleState => isOn;

    private void Apply(bool on, bool animated)
    {
        // Compared against the stored state before it is overwritten; the result gates both the
        // automation event and the slide.
        var changed = on != isOn;
        isOn = on;
        if (changed)
        {
            var peer = UIElementAutomationPeer.FromElement(this);
            peer?.RaisePropertyChangedEvent(
                TogglePatternIdentifiers.ToggleStateProperty,
                on ? System.Windows.Automation.ToggleState.Off : System.Windows.Automation.ToggleState.On,
                on ? System.Windows.Automation.ToggleState.On : System.Windows.Automation.ToggleState.Off);
        }

        // 溝には今と逆の字を、つまみの反対側に置く。
        RemoconFont.Apply(grooveText, on ? "OFF" : "ON", RemoconFont.Pixel, 7, Palette.GrooveText);
        // With the thumb on the right (spanning 40–96) the label fills 4–40; with the thumb on the
        // left (spanning 4–60) the label fills 60–96.
        grooveText.Margin = on
            ? new Thickness(Inset, 0, ThumbWidth + Inset, 0)
            : new Thickness(ThumbWidth + Inset, 0, Inset, 0);

        // The thumb's visuals are rebuilt on every call, even when the state is unchanged.
        thumbHolder.Children.Clear();
        thumbHolder.Children.Add(new PuffySurface
        {
            CornerRadius = 18,
            Fill = on ? Palette.Red : Palette.Gray,
            Gradient = on
                ? [Palette.RedTop, Palette.Red, Palette.RedBottom]
                : [Palette.GrayTop, Palette.GrayMid, Palette.GrayBottom],
            GradientMid = on ? 0.42 : 0.45,
            Rim = on ? Palette.RedRim : Palette.GrayRim,
            InnerShadow = new PuffySurface.SoftShadow(on ? Palette.RedInner : Palette.GrayInner, 6, -4),
            FloorShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.ThumbFloor, 0.3), 6, 4),
            NearShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.ThumbFloor, 0.25), 2, 1)
        });

        var thumbText = RemoconFont.HardShadow(
            RemoconFont.Text(on ? "ON" : "OFF", RemoconFont.Pixel, 10, Palette.White),
            on ? Palette.RedText : Palette.GrayText,
            2
        );
        thumbText.HorizontalAlignment = HorizontalAlignment.Center;
        thumbText.VerticalAlignment = VerticalAlignment.Center;
        thumbHolder.Children.Add(thumbText);

        // When on, the thumb moves 100 − 4 − 56 − 4 = 36 from its left margin of 4, so its right
        // edge ends at 96, leaving 4 before the groove's edge.
        var target = on ? ToggleWidth - Inset - ThumbWidth - Inset : 0.0;
        if (animated && changed)
        {
            // 左右にすべらせ、少し行きすぎて戻る。
            var slide = new DoubleAnimation(target, TimeSpan.FromSeconds(0.25))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            thumbMove.BeginAnimation(TranslateTransform.XProperty, slide);
        }
        else
        {
            // The running animation has to be removed first: while an animation holds X, a value
            // set directly would not show.
            thumbMove.BeginAnimation(TranslateTransform.XProperty, null);
            thumbMove.X = target;
        }

        // Item status gives screen readers a spoken on/off word in addition to the toggle state.
        AutomationProperties.SetItemStatus(this, on ? "オン" : "オフ");
    }
}

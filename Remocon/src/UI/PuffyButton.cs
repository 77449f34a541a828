using System.Windows;
using System.Windows.Automation;

namespace Remocon.UI;

/// <summary>もちもちの押しボタン。スイッチの赤いつまみと同じ色の丸い板に、白い字を置く</summary>
internal sealed class PuffyButton : PressableBase
{
    private readonly Action onClick;

    public PuffyButton(string text, Action onClick) : base(2)
    {
        this.onClick = onClick;
        Height = 44;
        Children.Add(new PuffySurface
        {
            // Clamped to half the height, which makes a pill.
            CornerRadius = 22,
            Fill = Palette.Red,
            Gradient = [Palette.RedTop, Palette.Red, Palette.RedBottom],
            Rim = Palette.RedRim,
            InnerShadow = new PuffySurface.SoftShadow(Palette.RedInner, 6, -4),
            FloorShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.ThumbFloor, 0.3), 6, 4),
            NearShadow = new PuffySurface.SoftShadow(Palette.Opacity(Palette.ThumbFloor, 0.25), 2, 1)
        });
        var label = RemoconFont.HardShadow(RemoconFont.Text(text, RemoconFont.Dot, 14, Palette.White), Palette.RedText, 2);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(label);
        AutomationProperties.SetName(this, text);
    }

    protected override void OnClick() => onClick();
}

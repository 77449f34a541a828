/*
 * Builds the resident status card and keeps it in step with a StatusPanelModel. The constructor
 * lays out a title, the connection and Bluetooth rows, a divider, a login switch and a quit
 * button, then calls Update; owners call Update again with each new model. The switch never sets
 * the login state itself: a click only calls onToggleLogin, and the switch moves only when a later
 * Update passes a changed LoginEnabled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Remocon.UI;

/// <summary>
/// 接続と Bluetooth の状態、ログイン時に起動するかのスイッチ、終了ボタンを
/// 並べる常駐パネルのカード。
/// </summary>
internal sealed class StatusPanelView : Card
{
    private readonly PuffyToggle loginToggle;

    public StatusPanelView(
        StatusPanelModel model,
        Action onToggleLogin,
        Action onQuit
    ) : this(new StackPanel(), model, onToggleLogin, onQuit)
    {
    }

    /// <summary>
    /// Field initializers run before the constructor bodies, so these elements exist when Row
    /// places them and when Update fills them.
    /// </summary>
    private readonly TextBlock connectionText = new();
    private readonly Ellipse connectionDot = Dot.Make(Palette.Gray);
    private readonly TextBlock bluetoothText = new();
    private readonly Ellipse bluetoothDot = Dot.Make(Palette.Gray);

    private StatusPanelView(
        StackPanel stack,
        StatusPanelModel model,
        Action onToggleLogin,
        Action onQuit
    ) : base(300, stack)
    {
        var title = RemoconFont.Text("Remocon", RemoconFont.Pixel, 13, Palette.Title);
        title.Margin = new Thickness(0, 0, 0, 16);
        stack.Children.Add(title);

        stack.Children.Add(Row("接続", connectionDot, connectionText, 14));
        stack.Children.Add(Row("Bluetooth", bluetoothDot, bluetoothText, 14));

        // 接続と Bluetooth の下の区切り線。
        stack.Children.Add(new Rectangle
        {
            Height = 1,
            Fill = new SolidColorBrush(Palette.Divider),
            Margin = new Thickness(0, 0, 0, 14)
        });

        // 「ログイン時に起動」と、その右に置く `PuffyToggle`。
        var loginRow = new DockPanel
        {
            LastChildFill = false,
            Margin = new Thickness(0, 0, 0, 14)
        };
        var loginLabel = RemoconFont.Text("ログイン時に起動", RemoconFont.Dot, 13, Palette.Text);
        // トグルの高さに合わせて縦の中央に寄せる。
        loginLabel.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(loginLabel, Dock.Left);
        loginToggle = new PuffyToggle(
            model.LoginEnabled,
            "ログイン時に起動",
            _ => onToggleLogin()
        );
        DockPanel.SetDock(loginToggle, Dock.Right);
        loginRow.Children.Add(loginLabel);
        loginRow.Children.Add(loginToggle);
        stack.Children.Add(loginRow);

        stack.Children.Add(new PuffyButton("終了", onQuit));

        Update(model);
    }

    public void Update(StatusPanelModel model)
    {
        connectionDot.Fill = new SolidColorBrush(model.IsConnected ? Palette.Red : Palette.Gray);
        // A connection takes precedence over hidden: when both are true the connected text shows,
        // and when neither is true the waiting text shows.
        var connection = model.IsConnected
            ? "iPhone と つながっています"
            : model.IsHidden
                ? "iPhone から見えません"
                : "待機中";
        RemoconFont.Apply(connectionText, connection, RemoconFont.Dot, 13, Palette.Text);

        // Only a definite true is red; false and unknown (null) both give a gray dot.
        bluetoothDot.Fill = new SolidColorBrush(model.BluetoothOn == true ? Palette.Red : Palette.Gray);
        var bluetooth = model.BluetoothOn switch
        {
            true => "オン",
            false => "オフ",
            _ => "不明"
        };
        RemoconFont.Apply(bluetoothText, bluetooth, RemoconFont.Dot, 13, Palette.Text);

        // The setter animates only when the value differs from what the switch shows.
        loginToggle.IsOn = model.LoginEnabled;
    }

    private static DockPanel Row(
        string title,
        Ellipse dot,
        TextBlock value,
        double bottom
    )
    {
        // LastChildFill is off, so the right-docked part stays at the row's right edge instead of
        // stretching into the middle.
        var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, bottom) };
        var titleText = RemoconFont.Text(title, RemoconFont.Dot, 13, Palette.Subtext);
        DockPanel.SetDock(titleText, Dock.Left);

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        dot.Margin = new Thickness(0, 0, 7, 0);
        right.Children.Add(dot);
        right.Children.Add(value);
        DockPanel.SetDock(right, Dock.Right);

        row.Children.Add(titleText);
        row.Children.Add(right);
        return row;
    }

}

/// <summary>常駐パネルが描く状態の材料。</summary>
internal sealed class StatusPanelModel
{
    public bool IsConnected { get; set; }
    /// <summary>
    /// Read only when IsConnected is false.
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>Bluetooth のオン・オフ。不明は null（表示は「不明」）。</summary>
    public bool? BluetoothOn { get; set; }

    public bool LoginEnabled { get; set; }
}

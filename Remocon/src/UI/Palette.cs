/*
 * Holds the shared colors as static fields built when the type loads, from 0xRRGGBB values or from
 * byte triples with an optional alpha, plus an Opacity extension that scales an existing color's
 * alpha.
 */
using System.Windows.Media;

namespace Remocon.UI;

/// <summary>
/// ぷっくり（やわらかな積み層）UI の色。
/// </summary>
internal static class Palette
{
    /// <summary>
    /// Multiplies the current alpha rather than replacing it, and Math.Round rounds halves to even:
    /// WarmShadow has alpha 255, so Opacity(0.3) gives 76.5, which rounds to 76.
    /// </summary>
    public static Color Opacity(this Color color, double opacity) => Color.FromArgb(
        (byte)Math.Round(color.A * opacity),
        color.R,
        color.G,
        color.B
    );

    /// <summary>
    /// Each shift followed by the byte cast keeps only the low 8 bits, so red, green and blue come
    /// from bits 16–23, 8–15 and 0–7; alpha is always 255.
    /// </summary>
    private static Color Hex(uint hex) => Color.FromRgb(
        (byte)(hex >> 16),
        (byte)(hex >> 8),
        (byte)hex
    );

    /// <summary>
    /// Alpha is a 0–1 fraction: 0.25 becomes 63.75, which rounds to 64, and the default of 1 gives
    /// an opaque 255.
    /// </summary>
    private static Color Rgb(byte r, byte g, byte b, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), r, g, b);

    // 面と字の色
    public static readonly Color Background = Hex(0xE9E3D6);      // パネルの外の色
    public static readonly Color Well = Hex(0xD9D2C1);            // くぼみ（溝・枡）の底
    public static readonly Color Card = Hex(0xF6F2E8);            // カードの下地
    public static readonly Color CardShade = Hex(0xD4CDBC);       // カードの暗い帯
    public static readonly Color CardDrop = Hex(0xBDB6A3);        // カードの底の濃い帯
    public static readonly Color Text = Hex(0x4A3A3A);            // 本文
    public static readonly Color Subtext = Hex(0x6B5A5A);         // 行の名・説明
    public static readonly Color Title = Hex(0xB3242A);           // 見出し
    public static readonly Color GrooveText = Hex(0xA29A86);      // スイッチの溝の字
    public static readonly Color Divider = Hex(0xC4BCA8);         // 区切り線
    public static readonly Color Red = Hex(0xE0444A);             // 赤（ON・つながっている）
    public static readonly Color RedShade = Hex(0xAA1F26);        // 赤の影側
    public static readonly Color RedText = Hex(0x8A1319);         // 赤いつまみの字の影
    public static readonly Color Gray = Hex(0xA8A293);            // 灰（OFF・待機）
    public static readonly Color GrayText = Hex(0x6F6A5C);        // 灰のつまみの字の影

    // 影
    public static readonly Color WarmShadow = Rgb(0x50, 0x3C, 0x28);   // カードの床の影
    public static readonly Color WellShadow = Rgb(0x5A, 0x46, 0x32);   // くぼみの内側の影
    public static readonly Color ThumbFloor = Rgb(0x5A, 0x3C, 0x32);   // つまみの床の影

    // スイッチのつまみ
    public static readonly Color RedTop = Hex(0xEE5A60);          // 赤いつまみの明るい端
    public static readonly Color RedBottom = Hex(0xC9363E);       // 赤いつまみの暗い端
    /// <summary>
    /// Partly transparent, so this inner shadow tints the thumb's gradient instead of hiding it.
    /// </summary>
    public static readonly Color RedInner = Rgb(0x6E, 0x12, 0x1A, 0.4);  // 赤いつまみの内側の影
    public static readonly Color RedRim = Rgb(0x82, 0x14, 0x1C, 0.25);    // 赤いつまみの縁

    public static readonly Color GrayTop = Hex(0xCBC6B8);         // 灰のつまみの明るい端
    public static readonly Color GrayMid = Hex(0xB5AF9F);         // 灰のつまみの中ほど
    public static readonly Color GrayBottom = Hex(0x9C9686);      // 灰のつまみの暗い端
    public static readonly Color GrayInner = Rgb(0x50, 0x4A, 0x3C, 0.35);
    public static readonly Color GrayRim = Rgb(0x64, 0x5E, 0x4E, 0.25);   // 灰のつまみの縁

    public static readonly Color White = Colors.White;
}

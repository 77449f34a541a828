/*
 * Draws a layered button surface from init-only style values, rebuilding all of its child elements
 * whenever its size changes. Rebuild clears the Grid, clamps the corner radius to the current
 * size, and stacks the layers back to front. The outer shadows, lip and drop come first, then the
 * base fill and the clipped inner shadow, then the highlight and shade strips and the rim. Every
 * layer shares the same rounded rectangle, so changing the radius clamp or the stacking order
 * changes how all the layers line up.
 */
namespace Remocon.UI;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

/// <summary>
/// 押しボタンの材質レイヤー。下から順に 外側の影 → ふたの縁 → 沈む層 → 地と表面 →
/// 内側の影 → 光と陰の帯 → 縁取り を重ねる。上からの光源前提で上側明・下側暗。
/// </summary>
internal sealed class PuffySurface : Grid
{
    /// <summary>
    /// Depth is in device-independent units: Lip and Drop shift the whole shape down by it, and
    /// Highlight and Shade use it as the thickness of a crescent cut from the edge.
    /// </summary>
    public readonly record struct Band(Color Color, double Depth);

    /// <summary>
    /// Blur is multiplied by BlurScale before use, and X and Y give the offset, where positive Y
    /// moves the shadow down.
    /// </summary>
    public readonly record struct SoftShadow(Color Color, double Blur, double Y, double X = 0);

    /// <summary>
    /// Rebuild caps this at half the shorter side, so a large value gives a pill shape instead of a
    /// distorted corner.
    /// </summary>
    public double CornerRadius { get; init; }
    public Color Fill { get; init; }

    /// <summary>表面を覆う三色グラデーション (上から下)。Fill より優先する。</summary>
    public Color[]? Gradient { get; init; }

    /// <summary>三色グラデーションの中間色を置く位置。</summary>
    public double GradientMid { get; init; } = 0.42;
    /// <summary>
    /// Drawn last as a 1-unit border, so it sits on top of every other layer.
    /// </summary>
    public Color? Rim { get; init; }
    public Band? Highlight { get; init; }
    public Band? Shade { get; init; }

    /// <summary>面の内側に落ちる影。角丸の内側に切り取って描く。</summary>
    public SoftShadow? InnerShadow { get; init; }
    public Band? Drop { get; init; }
    public SoftShadow? FloorShadow { get; init; }
    public SoftShadow? NearShadow { get; init; }
    public Band? Lip { get; init; }

    /// <summary>WPF の blur 半径は CSS より少し窮屈に見えるため補正する。</summary>
    private const double BlurScale = 1.5;

    public PuffySurface()
    {
        // Hit testing skips this element, so mouse input goes to whatever is underneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        // Style properties are init-only and are read only inside Rebuild, which runs here on
        // every size change.
        SizeChanged += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        Children.Clear();

        double w = ActualWidth;
        double h = ActualHeight;
        if (w <= 0 || h <= 0)
            return;
        // Example: CornerRadius 20 on a 100×30 surface gives r = min(20, 15) = 15.
        double r = Math.Min(CornerRadius, Math.Min(w, h) / 2);

        // 外側の影は地と同じ形に DropShadowEffect を掛けて一番後ろに敷く。
        if (FloorShadow is { } floor)
            Children.Add(Shadowed(r, floor));
        if (NearShadow is { } near)
            Children.Add(Shadowed(r, near));
        // Lip and Drop are the base shape shifted down by Depth and placed behind the fill, so
        // only a band of Depth height shows below the lower edge.
        if (Lip is { } lip)
            Children.Add(Shape(r, new SolidColorBrush(lip.Color), lip.Depth));
        if (Drop is { } drop)
            Children.Add(Shape(r, new SolidColorBrush(drop.Color), drop.Depth));
        Children.Add(Shape(r, FillBrush(), 0));  // 厚み (地)

        // 内側の影: 輪郭の外側を塗ってぼかし、角丸の内側に落とす。
        var rect = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        // A frame from -100 to w+100 minus the rounded face is filled and blurred, so its blur
        // bleeds inward. The rounded clip then hides everything outside the face.
        if (InnerShadow is { } inner)
        {
            var inklet = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(-100, -100, w + 200, h + 200)),  // 広げて影が周辺に残らないようにする
                new RectangleGeometry(new Rect(0, 0, w, h), r, r));

            var shadow = new Path { Data = inklet };
            shadow.Fill = new SolidColorBrush(inner.Color);
            shadow.Effect = new BlurEffect
            {
                Radius = inner.Blur * BlurScale,
                KernelType = KernelType.Gaussian,
                RenderingBias = RenderingBias.Quality,
            };
            // Shifting the frame by X and Y makes the inner shadow thicker on the side it moves
            // toward.
            shadow.RenderTransform = new TranslateTransform(inner.X, inner.Y);

            // 半径を大きく取った影は要素境界でも止まらないため、角丸で切って内側に留める。
            var clip = new Canvas
            {
                Clip = rect,
                ClipToBounds = false,
            };
            clip.Children.Add(shadow);
            Children.Add(clip);
        }

        // 光と陰は輪郭の内側へずらしたくり抜きの帯で描く。
        if (Highlight is { } shine)
            Children.Add(InsetBand(w, h, r, shine.Depth, shine.Color));
        // Shade passes a negative depth, so InsetBand cuts the crescent along the bottom edge.
        // Example: dy = 2 keeps a 2-unit strip under the top curve, and dy = -2 keeps one above
        // the bottom curve.
        if (Shade is { } shade)
            Children.Add(InsetBand(w, h, r, -shade.Depth, shade.Color));

        if (Rim is { } rim)
            Children.Add(new Border
            {
                CornerRadius = new CornerRadius(r),
                BorderBrush = new SolidColorBrush(rim),
                BorderThickness = new Thickness(1),
            });
    }

    private Brush FillBrush()
    {
        // Only an array of exactly three colors counts; any other length falls back to the solid
        // Fill. The brush runs from top (0,0) to bottom (0,1) in relative units.
        if (Gradient is { Length: 3 } g)
        {
            var stops = new GradientStopCollection();
            stops.Add(new GradientStop(g[0], 0));
            stops.Add(new GradientStop(g[1], GradientMid));
            stops.Add(new GradientStop(g[2], 1));
            return new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
        }

        return new SolidColorBrush(Fill);
    }

    /// <summary>
    /// A dy of 0 uses Transform.Identity instead of allocating a translation.
    /// </summary>
    private static Border Shape(double r, Brush brush, double dy) => new()
    {
        CornerRadius = new CornerRadius(r),
        Background = brush,
        RenderTransform = dy == 0 ? Transform.Identity : new TranslateTransform(0, dy),
    };

    private Border Shadowed(double r, SoftShadow shadow)
    {
        // The shadow casters are painted with the solid Fill even when Gradient is set. Only the
        // DropShadowEffect around them is meant to show.
        var body = Shape(r, new SolidColorBrush(Fill), 0);
        // Alpha becomes Opacity, so A = 64 gives 0.25. For X = 3, Y = 4 the depth is 5. Direction
        // is atan2(-Y, X) in degrees, so X = 0, Y = 4 gives -90°, which points straight down.
        body.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(shadow.Color.R, shadow.Color.G, shadow.Color.B),
            Opacity = shadow.Color.A / 255.0,
            BlurRadius = shadow.Blur * BlurScale,
            ShadowDepth = Math.Sqrt(shadow.X * shadow.X + shadow.Y * shadow.Y),
            Direction = Math.Atan2(-shadow.Y, shadow.X) * 180 / Math.PI,
            RenderingBias = RenderingBias.Quality,
        };
        return body;
    }

    /// <summary>輪郭の内側へ dy だけずらすくり抜きを塗る。正なら光 (上から)、負なら影。</summary>
    private static Path InsetBand(double w, double h, double r, double dy, Color color) => new()
    {
        Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, w, h), r, r),
            new RectangleGeometry(new Rect(0, dy, w, h), r, r)),
        Fill = new SolidColorBrush(color),
    };
}

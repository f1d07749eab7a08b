/*
 * Palette holds shared colours, typefaces and frozen text brushes, and Gauge is a WPF element that
 * draws its own ring instead of composing child controls. The constructor clamps the target to
 * 0–100 and, once the element is loaded, eases the Value dependency property toward it. Set
 * changes that target later, either re-animating or, before loading, only redrawing. Because Value
 * affects rendering, every animation frame re-runs OnRender, which draws the faint track, the arc
 * for the current Value and the centred text, all sized from the element's diameter. The From and
 * To colours feed the track, the arc gradient and the glow.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WebsiteManager;

/// <summary>Shared palette.</summary>
public static class Palette
{
    public static readonly Color Indigo = Color.FromRgb(99, 102, 241);
    public static readonly Color Violet = Color.FromRgb(139, 92, 246);
    public static readonly Color Cyan = Color.FromRgb(6, 182, 212);
    public static readonly Color Green = Color.FromRgb(16, 185, 129);
    public static readonly Color Lime = Color.FromRgb(34, 197, 94);
    public static readonly Color Amber = Color.FromRgb(245, 158, 11);
    public static readonly Color Orange = Color.FromRgb(249, 115, 22);
    public static readonly Color Red = Color.FromRgb(239, 68, 68);
    public static readonly Color Rose = Color.FromRgb(244, 63, 94);

    public static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    public static readonly Typeface SemiBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Frozen brushes are read-only, so one shared instance serves every gauge's text without being
    /// copied.
    /// </summary>
    public static readonly Brush TextBrush = Frozen(new SolidColorBrush(Color.FromRgb(20, 24, 36)));
    public static readonly Brush MutedBrush = Frozen(new SolidColorBrush(Color.FromRgb(93, 100, 118)));

    /// <summary>Colour for a score: green from 90, amber from 70, red below; brand colours when there is no score.</summary>
    public static (Color From, Color To) ForScore(int? score)
    {
        // The pattern "is >= 90" is false for null, so a null score falls past all three checks to
        // the brand colours; 89 misses the first check and gets amber to orange.
        if (score is >= 90) return (Lime, Green);
        if (score is >= 70) return (Amber, Orange);
        if (score is not null) return (Red, Rose);
        return (Indigo, Cyan);
    }

    public static LinearGradientBrush Brand(double angle = 0) => new(Indigo, Cyan, angle);

    /// <summary>
    /// Freezes the brush and returns the same instance, so a static field can be set up in one
    /// expression.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}

/// <summary>
/// A circular gauge, drawn directly: a soft track, a round-capped gradient arc,
/// the centre text centred by its exact drawn size (measured, never estimated), and a glow.
/// </summary>
public sealed class Gauge : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes every change to Value, including each animated frame, invalidate the
    /// visual and run OnRender again; this is what makes the ring fill.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(Gauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The clamped value the gauge is heading to, while Value is the number drawn right now, which
    /// can be mid-animation.
    /// </summary>
    private double target;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>What is shown in the middle (a number).</summary>
    public string Center { get; set; } = "";

    /// <summary>Small text under the number (optional).</summary>
    public string Caption { get; set; } = "";

    public double Thickness { get; set; } = 10;
    public Color From { get; set; } = Palette.Indigo;
    public Color To { get; set; } = Palette.Cyan;

    public Gauge(double size, double value, string center, string caption = "", (Color From, Color To)? colors = null)
    {
        Width = Height = size;
        // Thickness scales with size but never drops below 5: size 110 gives 10, and size 44 gives
        // 5 rather than 4.
        Thickness = Math.Max(5, size / 11);
        Center = center;
        Caption = caption;
        var (from, to) = colors ?? (Palette.Indigo, Palette.Cyan);
        From = from;
        To = to;

        target = Math.Clamp(value, 0, 100);
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = To, BlurRadius = size / 5, ShadowDepth = 0, Opacity = 0.35,
        };
        // The handler reads the field when it runs, so a Set made before loading is still
        // honoured. Until then Value stays at its default of 0, and the ring fills from empty over
        // 900 ms.
        Loaded += (_, _) => Animate(target, 900);
    }

    /// <summary>New value and (optionally) new middle text, fills round again.</summary>
    public void Set(double value, string? center = null)
    {
        target = Math.Clamp(value, 0, 100);
        if (center is not null) Center = center;
        // Once loaded, the ring animates from its current value to the new target in 500 ms;
        // before loading, it only redraws.
        if (IsLoaded) Animate(target, 500);
        else InvalidateVisual();
    }

    private void Animate(double to, int ms)
    {
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // With no From value set, the animation starts from the value currently shown and replaces
        // any running one, so a second Set mid-fill continues smoothly.
        BeginAnimation(ValueProperty, anim);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var diameter = Math.Min(ActualWidth, ActualHeight);
        // Before layout gives the element a size, there is nothing to draw.
        if (diameter <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The stroke is centred on the path, so the radius is pulled in by half the thickness plus
        // 1 to keep the ring inside the bounds: diameter 110 with thickness 10 gives radius 49.
        var radius = diameter / 2 - Thickness / 2 - 1;

        // Track.
        dc.DrawEllipse(null,
            new Pen(new SolidColorBrush(Color.FromArgb(38, From.R, From.G, From.B)), Thickness),
            center, radius, radius);

        // The round arc, from 12 o'clock clockwise.
        double shown = Math.Clamp(Value, 0, 100);
        // At 0.2 or below no arc is drawn, so an empty gauge shows only the track.
        if (shown > 0.2)
        {
            var pen = new Pen(new LinearGradientBrush(From, To, new Point(0, 0), new Point(1, 1)), Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            // An arc whose start and end points coincide draws nothing, so values near 100 use a
            // full ellipse instead.
            if (shown >= 99.9)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
            }
            else
            {
                // Value 75 gives 270 degrees, ending at 9 o'clock; the large-arc flag is set
                // because the sweep passes 180.
                var degrees = shown / 100 * 360;
                var from = PointOn(center, radius, 0);
                var to = PointOn(center, radius, degrees);
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(from, false, false);
                    ctx.ArcTo(to, new Size(radius, radius), 0, degrees > 180, SweepDirection.Clockwise, true, false);
                }
                geometry.Freeze();
                dc.DrawGeometry(null, pen, geometry);
            }
        }

        // Centre text, measured so it is truly centred.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Text longer than three characters gets a smaller font: at diameter 110 that is about 32
        // for "87" and about 24 for "100%".
        var number = new FormattedText(Center, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Palette.Bold, diameter / (Center.Length > 3 ? 4.6 : 3.4), Palette.TextBrush, dpi);
        bool hasCaption = Caption.Length > 0 && diameter >= 70;
        // With a caption, the number is lifted by diameter/14 so that the number and the caption
        // sit together near the middle.
        double numberTop = center.Y - number.Height / 2 - (hasCaption ? diameter / 14 : 0);
        dc.DrawText(number, new Point(center.X - number.Width / 2, numberTop));
        if (hasCaption)
        {
            var small = new FormattedText(Caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Palette.SemiBold, Math.Max(10, diameter / 11), Palette.MutedBrush, dpi);
            dc.DrawText(small, new Point(center.X - small.Width / 2, numberTop + number.Height - 2));
        }
    }

    /// <summary>
    /// Subtracting 90 moves 0 degrees from 3 o'clock to 12 o'clock, and because y grows downward,
    /// larger angles run clockwise: 90 gives (c.X + r, c.Y).
    /// </summary>
    private static Point PointOn(Point c, double r, double degrees)
    {
        double rad = (degrees - 90) * Math.PI / 180;
        return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
    }
}

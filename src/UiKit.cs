/*
 * Builds WPF element trees in code for every page: a scrollable page scaffold, cards, hero
 * banners, score tiles, text styles, buttons, pills and form fields. Callers take the body panel
 * from Page, add cards and rows built by the other helpers, and show the returned ScrollViewer.
 * Colours come either from application resources, looked up on each call under the keys Surface,
 * Border, Muted, Primary, PrimaryButton and GhostButton, or from fixed hex literals. The helpers
 * need Application.Current to be running, and the back button needs MainWindow.Instance to be set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WebsiteManager;

public static class Ui
{
    /// <summary>
    /// Reads the brush from the application resources at call time, so every new element picks up
    /// whatever brush the key currently holds.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// Parses a colour string such as "#C2261D" into a new brush on each call.
    /// </summary>
    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>Page scaffold with a title bar and optional back button.</summary>
    public static (ScrollViewer scroll, StackPanel body) Page(string title, bool back = false, UIElement? action = null)
    {
        // Stretches to fill the window but is capped at 980 wide, so content stops widening on
        // large screens.
        var body = new StackPanel { Margin = new Thickness(28, 22, 28, 28), MaxWidth = 980, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };

        // Order matters in this DockPanel: the action is docked right first, the back button left
        // second, and the title goes in last to fill the remaining space. A long title therefore
        // trims with an ellipsis instead of pushing the buttons out of view.
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 16), LastChildFill = true };
        if (action != null) { DockPanel.SetDock(action, Dock.Right); bar.Children.Add(action); }

        if (back)
        {
            var b = Btn("← Back", false, () => MainWindow.Instance!.Back());
            b.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(b, Dock.Left);
            bar.Children.Add(b);
        }
        bar.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
        body.Children.Add(bar);

        // Only vertical scrolling is automatic; callers fill body, and the page scrolls when body
        // grows taller than the window.
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        return (sv, body);
    }

    // ---------- cards ----------
    public static Border Card(params UIElement[] children)
    {
        // Children stack top to bottom in argument order, and the 14 bottom margin spaces cards
        // that follow one another.
        var inner = new StackPanel();
        foreach (var c in children) inner.Children.Add(c);
        return new Border
        {
            Background = Res("Surface"), BorderBrush = Res("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 14),
            Child = inner,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x81), BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = .07 }
        };
    }

    /// <summary>Gradient hero banner with a big meter, a title and supporting lines.</summary>
    public static Border Hero(UIElement? meter, string title, params string[] lines)
    {
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        // Empty lines are skipped, so callers can pass optional lines as "" without leaving a gap.
        foreach (var l in lines.Where(l => l.Length > 0))
            txt.Children.Add(new TextBlock { Text = l, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE1, 0xFF, 0xFF, 0xFF)), FontSize = 14, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });

        var row = new DockPanel();
        if (meter != null)
        {
            // The large corner radius rounds the white backing into a disc behind a square meter.
            // The right margin separates the disc from the text.
            var ring = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(200), Padding = new Thickness(10), Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center, Child = meter };
            DockPanel.SetDock(ring, Dock.Left);
            row.Children.Add(ring);
        }
        // Added last, the text fills whatever width the docked meter leaves.
        row.Children.Add(txt);

        return new Border
        {
            Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x4F, 0x46, 0xE5), System.Windows.Media.Color.FromRgb(0x08, 0x91, 0xB2), 20),
            CornerRadius = new CornerRadius(20), Padding = new Thickness(26, 22, 26, 22), Margin = new Thickness(0, 0, 0, 16),
            Child = row,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Palette.Indigo, BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = .28 }
        };
    }

    /// <summary>Round score meter inside a tile - the at-a-glance signal.</summary>
    public static Border MeterTile(Gauge g, string title, string sub = "")
    {
        // Changes the gauge passed in, centring it inside the tile.
        g.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // A fixed width of 132 keeps every tile the same size, so tiles line up in rows inside
        // Tiles.
        var inner = new StackPanel { Width = 132 };
        inner.Children.Add(g);
        inner.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        // An empty sub adds no line at all.
        if (sub.Length > 0) inner.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Res("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var card = Card(inner);
        // Replaces the Card padding and margin: the tile is tighter, and the right margin of 12
        // becomes the gutter between neighbouring tiles in the wrap.
        card.Padding = new Thickness(14, 16, 14, 14);
        card.Margin = new Thickness(0, 0, 12, 12);
        return card;
    }

    /// <summary>Wrap panel of tiles with consistent gutters.</summary>
    public static WrapPanel Tiles(params UIElement[] tiles)
    {
        var wp = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var t in tiles) wp.Children.Add(t);
        return wp;
    }

    /// <summary>Makes a card click through to a page.</summary>
    public static Border ClickCard(Action onClick, params UIElement[] children)
    {
        var b = Card(children);
        b.Cursor = System.Windows.Input.Cursors.Hand;
        // Fires on button release over the card. The hover handlers swap the border to the Primary
        // brush and back to the Border brush.
        b.MouseLeftButtonUp += (_, _) => onClick();
        b.MouseEnter += (_, _) => b.BorderBrush = Res("Primary");
        b.MouseLeave += (_, _) => b.BorderBrush = Res("Border");
        return b;
    }

    // ---------- text ----------
    public static TextBlock H2(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 8) };
    public static TextBlock Text(string t, bool bold = false, bool wrap = true) => new() { Text = t, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
    public static TextBlock Muted(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Res("Muted"), FontSize = 13, Margin = new Thickness(0, 2, 0, 2) };
    public static TextBlock Error(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#C2261D"), Margin = new Thickness(0, 4, 0, 8) };
    public static TextBlock Good(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#15803D"), Margin = new Thickness(0, 4, 0, 8) };

    public static Button Btn(string text, bool primary, Action onClick)
    {
        // The primary flag picks between two button styles in the application resources. Left
        // alignment stops the button stretching across a stack.
        var b = new Button { Content = text, Style = (Style)Application.Current.Resources[primary ? "PrimaryButton" : "GhostButton"], HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Border Pill(string text, Tone tone = Tone.Neutral)
    {
        // Each tone maps to a background and text colour pair, and Neutral or any other value gets
        // the grey pair.
        var (bg, fg) = tone switch
        {
            Tone.Good => ("#E7F6EC", "#15803D"),
            Tone.Warn => ("#FDF3E2", "#B45309"),
            Tone.Bad => ("#FDECEA", "#C2261D"),
            Tone.Brand => ("#EEF0FF", "#4F46E5"),
            _ => ("#F0F2F8", "#5D6476"),
        };
        return new Border
        {
            Background = Hex(bg), CornerRadius = new CornerRadius(20), Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock { Text = text, Foreground = Hex(fg), FontSize = 12, FontWeight = FontWeights.SemiBold }
        };
    }

    public static DockPanel Row(UIElement left, UIElement? right)
    {
        var dp = new DockPanel();
        // The right element is docked first, so the left element, added last, fills the rest of
        // the row.
        if (right != null) { DockPanel.SetDock(right, Dock.Right); dp.Children.Add(right); }
        dp.Children.Add(left);
        return dp;
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static WrapPanel Wrap(params UIElement[] children)
    {
        var w = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Overwrites the margin of each FrameworkElement child, so any margin the caller set, such
        // as the one a Pill sets, is lost and spacing stays even.
        foreach (var c in children) { if (c is FrameworkElement f) f.Margin = new Thickness(0, 0, 10, 6); w.Children.Add(c); }
        return w;
    }

    /// <summary>
    /// The label shows muted on the left and the value bold on the right edge.
    /// </summary>
    public static DockPanel KeyValue(string k, string v) => Row(Muted(k), new TextBlock { Text = v, FontWeight = FontWeights.SemiBold });

    /// <summary>
    /// A null score draws an empty gauge (value 0) showing "—", coloured by Palette.ForScore(null).
    /// </summary>
    public static Gauge Score(int? score, double size = 56, string caption = "") => new(size, score ?? 0, score?.ToString() ?? "—", caption, Palette.ForScore(score))
    { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };

    public static UIElement Loading() => new TextBlock { Text = "Loading…", Foreground = Res("Muted"), Margin = new Thickness(28) };

    /// <summary>Login-style labelled text box.</summary>
    public static (StackPanel Box, Func<string> Value) Field(string label, string value = "", bool secret = false)
    {
        var s = new StackPanel();
        s.Children.Add(Text(label));
        // The secret variant ignores value and is read from the PasswordBox untrimmed. The plain
        // variant is trimmed when read.
        if (secret)
        {
            var p = new PasswordBox();
            s.Children.Add(p);
            // The returned function reads the control live, so callers get whatever was typed by
            // the time they call it.
            return (s, () => p.Password);
        }
        var t = new TextBox { Text = value };
        s.Children.Add(t);
        return (s, () => t.Text.Trim());
    }
}

/// <summary>
/// Colour tone for Pill. Neutral is the default.
/// </summary>
public enum Tone
{
    Neutral,
    Good,
    Warn,
    Bad,
    Brand,
}

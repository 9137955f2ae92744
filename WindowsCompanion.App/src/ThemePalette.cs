/*
 * Derives accent, link, toggle-button and feature-scrim brushes from a surface brush, system
 * brushes and a high-contrast flag, and writes them into a resource dictionary under fixed keys.
 * Every property change reruns Apply. Apply does nothing until Attach supplies the dictionary, and
 * Attach then applies the current values at once. Dark or light is judged from the surface's
 * luminance.
 */
using System.Windows;
using System.Windows.Media;

namespace WindowsCompanion.App;

public sealed class ThemePalette : FrameworkElement
{
    /// <summary>
    /// All brush properties share the Changed callback, so setting any of them reapplies the
    /// palette.
    /// </summary>
    public static readonly DependencyProperty SurfaceProperty = RegisterBrush(nameof(Surface), Brushes.White);
    public static readonly DependencyProperty SystemLinkProperty = RegisterBrush(nameof(SystemLink), SystemColors.HotTrackBrush);
    public static readonly DependencyProperty SystemHighlightProperty = RegisterBrush(nameof(SystemHighlight), SystemColors.HighlightBrush);
    public static readonly DependencyProperty SystemHighlightTextProperty = RegisterBrush(nameof(SystemHighlightText), SystemColors.HighlightTextBrush);
    public static readonly DependencyProperty HighContrastProperty = DependencyProperty.Register(
        nameof(HighContrast),
        typeof(bool),
        typeof(ThemePalette),
        new PropertyMetadata(false, Changed));

    /// <summary>
    /// These frozen statics are shared by every instance: a blue accent for light surfaces, a paler
    /// blue for dark ones, and near-black text that sits on the dark-mode accent.
    /// </summary>
    private static readonly SolidColorBrush LightBlue = Frozen(0, 95, 184);
    private static readonly SolidColorBrush DarkBlue = Frozen(138, 200, 255);
    private static readonly SolidColorBrush DarkInk = Frozen(20, 20, 20);
    private static readonly Brush LightFeatureScrim = FeatureScrim(255);
    private static readonly Brush DarkFeatureScrim = FeatureScrim(32);
    private ResourceDictionary? _resources;

    public Brush Surface
    {
        get => (Brush)GetValue(SurfaceProperty);
        set => SetValue(SurfaceProperty, value);
    }
    public Brush SystemLink
    {
        get => (Brush)GetValue(SystemLinkProperty);
        set => SetValue(SystemLinkProperty, value);
    }
    public Brush SystemHighlight
    {
        get => (Brush)GetValue(SystemHighlightProperty);
        set => SetValue(SystemHighlightProperty, value);
    }
    public Brush SystemHighlightText
    {
        get => (Brush)GetValue(SystemHighlightTextProperty);
        set => SetValue(SystemHighlightTextProperty, value);
    }
    public bool HighContrast
    {
        get => (bool)GetValue(HighContrastProperty);
        set => SetValue(HighContrastProperty, value);
    }

    public void Attach(ResourceDictionary resources)
    {
        _resources = resources;
        Apply();
    }

    private static DependencyProperty RegisterBrush(string name, Brush fallback) =>
        DependencyProperty.Register(
            name,
            typeof(Brush),
            typeof(ThemePalette),
            new PropertyMetadata(fallback, Changed));

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((ThemePalette)sender).Apply();

    private void Apply()
    {
        if (_resources is null)
        {
            return;
        }

        // Rec. 709 luma decides dark mode and ignores alpha: white gives 255 and is light, while
        // (32,32,32) gives 32 and is dark. A surface that is not a SolidColorBrush, such as a
        // gradient, counts as light.
        bool dark = Surface is SolidColorBrush s &&
            ((0.2126 * s.Color.R + 0.7152 * s.Color.G + 0.0722 * s.Color.B) < 128);
        // High contrast takes the system highlight brushes for the accent, the system link brush
        // for hyperlinks and the plain Surface as the scrim, and ignores the dark test.
        Brush accent = HighContrast ? SystemHighlight : (dark ? DarkBlue : LightBlue);
        Brush accentText = HighContrast ? SystemHighlightText : (dark ? DarkInk : Brushes.White);
        Set("HyperlinkForeground", HighContrast ? SystemLink : accent);
        Set("FeatureCardScrim", HighContrast ? Surface : (dark ? DarkFeatureScrim : LightFeatureScrim));
        // The empty state yields the base key, so AccentButtonBackground and its PointerOver and
        // Pressed variants all receive the accent.
        foreach (string state in new[] { "", "PointerOver", "Pressed" })
        {
            Set("AccentButtonBackground" + state, accent);
            Set("AccentButtonForeground" + state, accentText);
        }
        foreach (string state in new[] { "Checked", "CheckedPointerOver", "CheckedPressed" })
        {
            Set("ToggleButtonBackground" + state, accent);
            // No foreground is written for CheckedPointerOver, so that key keeps whatever the
            // dictionary already holds.
            if (state != "CheckedPointerOver")
            {
                Set("ToggleButtonForeground" + state, accentText);
            }
        }

        // A missing key reads as null and is added. Keys that already hold this exact brush
        // instance are not reassigned.
        void Set(string key, Brush brush)
        {
            if (!ReferenceEquals(_resources[key], brush))
            {
                _resources[key] = brush;
            }
        }
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds a horizontal gradient of one gray level, 255 for light surfaces and 32 for dark ones.
    /// Its opacity drops from 242 to 224 at 55% of the width and to 190 at the right edge, and the
    /// brush is frozen so it can be shared.
    /// </summary>
    private static Brush FeatureScrim(byte level)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            [
                new GradientStop(Color.FromArgb(242, level, level, level), 0),
                new GradientStop(Color.FromArgb(224, level, level, level), .55),
                new GradientStop(Color.FromArgb(190, level, level, level), 1)
            ]
        };
        brush.Freeze();
        return brush;
    }
}

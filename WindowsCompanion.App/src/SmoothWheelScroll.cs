/*
 * Turns mouse-wheel notches over a host element into a short eased vertical scroll of the first
 * ScrollViewer inside it. Setting IsEnabled stores a Controller on the host in a private attached
 * property, and the Controller hooks wheel and cancelling input; clearing the property detaches
 * it. Each notch computes a target offset, and every rendered frame moves the viewer along a cubic
 * ease-out until the duration ends. Competing input, tuning, size or visibility changes, or a
 * scroll the animation did not request, stop the glide.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace WindowsCompanion.App;
public static class SmoothWheelScroll
{
public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SmoothWheelScroll), new PropertyMetadata(false, EnabledChanged));
/// <summary>
/// Tuning values must be finite and positive, and ImmediateFraction must lie in [0, 1); changing
/// any of them stops a running glide on that element.
/// </summary>
public static readonly DependencyProperty DurationMillisecondsProperty = DependencyProperty.RegisterAttached("DurationMilliseconds", typeof(double), typeof(SmoothWheelScroll), new PropertyMetadata(160.0, TuningChanged), value => value is double d && double.IsFinite(d) && d > 0);
public static readonly DependencyProperty LineDistanceMultiplierProperty = DependencyProperty.RegisterAttached("LineDistanceMultiplier", typeof(double), typeof(SmoothWheelScroll), new PropertyMetadata(1.0, TuningChanged), value => value is double d && double.IsFinite(d) && d > 0);
public static readonly DependencyProperty ImmediateFractionProperty = DependencyProperty.RegisterAttached("ImmediateFraction", typeof(double), typeof(SmoothWheelScroll), new PropertyMetadata(0.0, TuningChanged), value => value is double d && double.IsFinite(d) && d >= 0 && d < 1);
private static readonly DependencyProperty ControllerProperty = DependencyProperty.RegisterAttached("Controller", typeof(Controller), typeof(SmoothWheelScroll));

public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
public static double GetDurationMilliseconds(DependencyObject element) => (double)element.GetValue(DurationMillisecondsProperty);
public static void SetDurationMilliseconds(DependencyObject element, double value) => element.SetValue(DurationMillisecondsProperty, value);
public static double GetLineDistanceMultiplier(DependencyObject element) => (double)element.GetValue(LineDistanceMultiplierProperty);
public static void SetLineDistanceMultiplier(DependencyObject element, double value) => element.SetValue(LineDistanceMultiplierProperty, value);
public static double GetImmediateFraction(DependencyObject element) => (double)element.GetValue(ImmediateFractionProperty);
public static void SetImmediateFraction(DependencyObject element, double value) => element.SetValue(ImmediateFractionProperty, value);
public static void Stop(DependencyObject element) => GetController(element)?.Stop();
internal static Controller? GetController(DependencyObject element) => (Controller?)element.GetValue(ControllerProperty);

private static void TuningChanged(DependencyObject element, DependencyPropertyChangedEventArgs args) => Stop(element);

private static void EnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
{
    if (element is not FrameworkElement host) return;
    // Any old controller is detached first, so handlers are never doubled when IsEnabled is set
    // again.
    GetController(host)?.Detach();
    host.SetValue(ControllerProperty, (bool)args.NewValue ? new Controller(host) : null);
}

/// <summary>
/// Depth-first search that returns the element itself if it is a ScrollViewer, else the first
/// ScrollViewer descendant in child order.
/// </summary>
private static ScrollViewer? FindViewer(DependencyObject parent)
{
    if (parent is ScrollViewer viewer) return viewer;
    for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        if (FindViewer(VisualTreeHelper.GetChild(parent, index)) is { } found) return found;
    return null;
}

private static ScrollViewer? NearestViewer(DependencyObject? current)
{
    while (current is not null)
    {
        if (current is ScrollViewer viewer) return viewer;
        current = Parent(current);
    }
    return null;
}

/// <summary>
/// True when the source lies inside a text box, password box or combo box; the wheel is then left
/// to that control.
/// </summary>
private static bool HasEditorAncestor(DependencyObject? current)
{
    while (current is not null)
    {
        if (current is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox or ComboBox) return true;
        current = Parent(current);
    }
    return false;
}

/// <summary>
/// Uses the visual parent for visuals, the logical parent for content elements and
/// LogicalTreeHelper otherwise, so a walk starting in text content can reach the visual tree.
/// </summary>
private static DependencyObject? Parent(DependencyObject current) =>
    current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) :
    current is FrameworkContentElement content ? content.Parent : LogicalTreeHelper.GetParent(current);

/// <summary>
/// Per-host animation state: _from and _target bound the current glide, _requested is the offset
/// last asked of the viewer, and _direction is the sign of the last wheel delta.
/// </summary>
internal sealed class Controller
{
    private readonly FrameworkElement _host;
    private readonly Stopwatch _clock = new();
    private ScrollViewer? _viewer;
    private double _from, _target, _requested, _durationMilliseconds, _immediateFraction;
    private int _direction;
    internal bool IsAnimating { get; private set; }
    internal double TargetOffset => _target;
    internal Controller(FrameworkElement host)
    {
        _host = host;
        host.PreviewMouseWheel += OnWheel;
        // Registered with handledEventsToo, so keys and clicks stop the glide even when a child
        // has already handled them.
        host.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(CancelInput), true);
        host.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(CancelInput), true);
        host.PreviewTouchDown += CancelInput;
        host.PreviewStylusDown += CancelInput;
        host.Unloaded += CancelInput;
        host.SizeChanged += CancelInput;
        host.IsVisibleChanged += VisibilityChanged;
    }
    internal void Detach()
    {
        Stop();
        _host.PreviewMouseWheel -= OnWheel;
        _host.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(CancelInput));
        _host.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(CancelInput));
        _host.PreviewTouchDown -= CancelInput;
        _host.PreviewStylusDown -= CancelInput;
        _host.Unloaded -= CancelInput;
        _host.SizeChanged -= CancelInput;
        _host.IsVisibleChanged -= VisibilityChanged;
    }
    private void CancelInput(object sender, RoutedEventArgs args) => Stop();
    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) { if (!(bool)args.NewValue) Stop(); }
    private void OnWheel(object sender, MouseWheelEventArgs args)
    {
        if (args.Handled) return;
        // A wheel over an editor, or with any mouse button held, stops the glide and leaves the
        // event unhandled.
        if (HasEditorAncestor(args.OriginalSource as DependencyObject) || Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed || Mouse.MiddleButton == MouseButtonState.Pressed) { Stop(); return; }
        var viewer = FindViewer(_host);
        var owner = NearestViewer(args.OriginalSource as DependencyObject);
        // A wheel from inside a different, nested ScrollViewer scrolls natively, and any glide
        // stops.
        if (viewer is null || owner is not null && owner != viewer) { Stop(); return; }
        if (Scroll(viewer, args.Delta, SystemParameters.WheelScrollLines, SystemParameters.ClientAreaAnimation, Keyboard.Modifiers)) args.Handled = true;
    }
    internal bool Scroll(ScrollViewer viewer, int delta, int lines, bool animate, ModifierKeys modifiers)
    {
        // Falls back to native scrolling when system animation is off, a modifier is held, scroll
        // lines or delta is zero, or nothing can scroll.
        if (!animate || modifiers != ModifierKeys.None || lines == 0 || delta == 0 || viewer.ScrollableHeight <= 0) { Stop(); return false; }
        if (_viewer is not null && _viewer != viewer) Stop();
        var start = viewer.VerticalOffset;
        // One notch is 120 delta units, and negative lines scroll by the viewport height; for
        // example, delta -120 with 3 lines and multiplier 1 moves 48 pixels down.
        var distance = -delta / 120.0 * (lines < 0 ? viewer.ViewportHeight : lines * 16 * GetLineDistanceMultiplier(_host));
        // Same-direction notches during a glide add to the pending target, so three quick notches
        // travel 144 pixels; a reversed notch starts from the current offset.
        var baseTarget = IsAnimating && Math.Sign(delta) == _direction ? _target : start;
        var target = Math.Clamp(baseTarget + distance, 0, viewer.ScrollableHeight);
        if (Math.Abs(target - start) < 0.01) { Stop(); return false; }
        // Re-requests the actual offset so that the new glide starts from where the viewer really
        // is.
        if (IsAnimating) viewer.ScrollToVerticalOffset(start);
        _from = start; _target = target; _direction = Math.Sign(delta); _requested = start;
        _durationMilliseconds = GetDurationMilliseconds(_host); _immediateFraction = GetImmediateFraction(_host);
        // Subscriptions are made once per glide; later notches only reset the start, the target
        // and the clock.
        if (!IsAnimating)
        {
            _viewer = viewer;
            viewer.ScrollChanged += OnScrollChanged;
            CompositionTarget.Rendering += OnRendering;
            IsAnimating = true;
        }
        _clock.Restart();
        // A nonzero fraction applies its share at once instead of waiting for the next frame; for
        // example, 0.25 moves a quarter of the way immediately.
        if (_immediateFraction > 0) Step(0);
        return true;
    }
    private void OnRendering(object? sender, EventArgs args)
    {
        if (!SystemParameters.ClientAreaAnimation) { Stop(); return; }
        Step(_clock.Elapsed.TotalMilliseconds);
    }
    internal void Step(double elapsedMilliseconds)
    {
        if (!IsAnimating || _viewer is null) return;
        var rawProgress = Math.Clamp(elapsedMilliseconds / _durationMilliseconds, 0, 1);
        // Cubic ease-out over the share left after the immediate fraction; at half the duration
        // with fraction 0, the glide has covered 1 - 0.5³ = 87.5% of the distance.
        var curved = _immediateFraction + (1 - _immediateFraction) * (1 - Math.Pow(1 - rawProgress, 3));
        // Re-clamps every frame because the scroll range can shrink mid-glide.
        _target = Math.Clamp(_target, 0, _viewer.ScrollableHeight);
        _requested = Math.Clamp(_from + (_target - _from) * curved, 0, _viewer.ScrollableHeight);
        _viewer.ScrollToVerticalOffset(_requested);
        // The last frame stops without cancelPending, so the final requested offset stands.
        if (rawProgress >= 1) Stop(false);
    }
    private void OnScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        // ScrollChanged bubbles, so events from nested viewers are ignored.
        if (!ReferenceEquals(args.OriginalSource, _viewer)) return;
        // A viewport resize, or a vertical move more than one pixel from the animation's own
        // request, means something else scrolled, so the glide yields.
        if (args.ViewportHeightChange != 0 || args.ViewportWidthChange != 0 ||
            args.VerticalChange != 0 && Math.Abs(args.VerticalOffset - _requested) > 1) Stop();
    }
    internal void Stop(bool cancelPending = true)
    {
        if (!IsAnimating) return;
        IsAnimating = false;
        CompositionTarget.Rendering -= OnRendering;
        _clock.Stop();
        if (_viewer is { } viewer)
        {
            viewer.ScrollChanged -= OnScrollChanged;
            // Re-requesting the current offset overrides the last pending request, leaving the
            // viewer where it is.
            if (cancelPending) viewer.ScrollToVerticalOffset(viewer.VerticalOffset);
        }
        _viewer = null;
    }
}
}

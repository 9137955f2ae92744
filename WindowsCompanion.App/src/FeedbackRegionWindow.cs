/*
 * Lets the user drag out a rectangle over a full-screen still image and returns that rectangle in
 * physical pixels, measured from the corner of a given desktop area. FeedbackRegionWindow shows
 * the supplied image across that area, reads the cursor from Win32 on press, move and release, and
 * draws the drag as a border on a canvas. ScreenPixels supplies the Win32 calls for desktop
 * bounds, cursor position, window placement and screen capture. Cursor points stay in screen
 * pixels and are converted to window coordinates only for drawing, while MakeSelection clamps and
 * offsets them for the result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WindowsCompanion.App;

public sealed class FeedbackRegionWindow : Window
{
    /// <summary>
    /// Desktop area in screen pixels; MakeSelection clamps to it and reports results as offsets
    /// from its top-left corner.
    /// </summary>
    private readonly Int32Rect _desktop;
    private readonly Canvas _canvas;
    private readonly Border _selection;
    /// <summary>
    /// Screen-pixel point where the current drag began; null when no drag is in progress, which is
    /// what MouseMove and MouseLeftButtonUp test.
    /// </summary>
    private ScreenPixels.NativePoint? _start;

    /// <summary>
    /// Set only by a successful drag, so it stays null after a cancel or a too-small drag.
    /// </summary>
    public Int32Rect? Selection { get; private set; }

    public FeedbackRegionWindow(BitmapSource screen, Int32Rect desktop)
    {
        _desktop = desktop; Title = UiText.Get("FeedbackCaptureTitle"); WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        Cursor = System.Windows.Input.Cursors.Cross; Background = Brushes.Black;
        // The image is not hit-testable, so clicks fall through to the canvas, whose transparent
        // background still receives them.
        var grid = new Grid(); grid.Children.Add(new Image { Source = screen, Stretch = Stretch.Fill, IsHitTestVisible = false });
        _canvas = new Canvas { Background = Brushes.Transparent };
        grid.Children.Add(_canvas);
        _selection = new Border { BorderBrush = Brushes.DeepSkyBlue, BorderThickness = new Thickness(3), Background = new SolidColorBrush(Color.FromArgb(35, 0, 120, 215)), Visibility = Visibility.Hidden, IsHitTestVisible = false };
        _canvas.Children.Add(_selection);
        Content = grid;
        var hint = new Border { Background = Brushes.Black, Padding = new Thickness(16, 10, 16, 10), CornerRadius = new CornerRadius(5), Child = new TextBlock { Text = UiText.Get("FeedbackCaptureHint"), Foreground = Brushes.White, FontSize = 18 }, IsHitTestVisible = false };
        _canvas.Children.Add(hint);
        // Size and position are set in physical pixels through the window handle rather than
        // through WPF's Left/Top/Width/Height; this is done once the handle exists and repeated on
        // Loaded.
        SourceInitialized += (_, _) => ScreenPixels.Place(new WindowInteropHelper(this).Handle, desktop);
        Loaded += (_, _) =>
        {
            ScreenPixels.Place(new WindowInteropHelper(this).Handle, desktop);
            // Puts the hint near screen point (20,20), converted to canvas coordinates and held at
            // zero or more so it stays inside the window.
            var origin = PointFromScreen(new Point(20, 20));
            Canvas.SetLeft(hint, Math.Max(0, origin.X)); Canvas.SetTop(hint, Math.Max(0, origin.Y)); Activate(); Focus();
        };
        // Escape and right click both end the dialog with false.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; DialogResult = false; } };
        MouseRightButtonDown += (_, _) => DialogResult = false;
        MouseLeftButtonDown += (_, e) =>
        {
            // Mouse capture keeps move and release events coming while the button is held, so
            // UpdateSelection keeps tracking the drag.
            _start = ScreenPixels.CursorPosition(); _canvas.CaptureMouse(); UpdateSelection(); e.Handled = true;
        };
        MouseMove += (_, _) => { if (_start.HasValue) UpdateSelection(); };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_start is not { } start) return;
            var current = ScreenPixels.CursorPosition(); _canvas.ReleaseMouseCapture(); _start = null;
            var selection = MakeSelection(start.X, start.Y, current.X, current.Y, _desktop);
            // A too-small drag hides the rectangle and leaves the window open for another try; a
            // valid one ends the dialog with true.
            if (selection is null) { _selection.Visibility = Visibility.Hidden; return; }
            Selection = selection; e.Handled = true; DialogResult = true;
        };
        // Releases capture if the window closes while a drag is still held.
        Closed += (_, _) => _canvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Redraws the border from the stored start and the live cursor, both converted by
    /// PointFromScreen; Min and Abs let the drag go in any direction.
    /// </summary>
    private void UpdateSelection()
    {
        if (_start is not { } start) return;
        var current = ScreenPixels.CursorPosition();
        var topLeft = PointFromScreen(new Point(start.X, start.Y)); var bottomRight = PointFromScreen(new Point(current.X, current.Y));
        Canvas.SetLeft(_selection, Math.Min(topLeft.X, bottomRight.X)); Canvas.SetTop(_selection, Math.Min(topLeft.Y, bottomRight.Y));
        _selection.Width = Math.Abs(topLeft.X - bottomRight.X); _selection.Height = Math.Abs(topLeft.Y - bottomRight.Y); _selection.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Orders the two corners, clamps each edge into desktop, and returns the rectangle relative to
    /// desktop's origin, or null if either side is under 3 pixels. With desktop
    /// (-1920,0,3840,1080), start (100,50) and end (-50,500): left -50, top 50, right 100, bottom
    /// 500, giving (1870,50,150,450).
    /// </summary>
    public static Int32Rect? MakeSelection(int startX, int startY, int endX, int endY, Int32Rect desktop)
    {
        int left = Math.Clamp(Math.Min(startX, endX), desktop.X, desktop.X + desktop.Width), top = Math.Clamp(Math.Min(startY, endY), desktop.Y, desktop.Y + desktop.Height);
        int right = Math.Clamp(Math.Max(startX, endX), desktop.X, desktop.X + desktop.Width), bottom = Math.Clamp(Math.Max(startY, endY), desktop.Y, desktop.Y + desktop.Height);
        return right - left < 3 || bottom - top < 3 ? null : new Int32Rect(left - desktop.X, top - desktop.Y, right - left, bottom - top);
    }
}

internal static class ScreenPixels
{
    [StructLayout(LayoutKind.Sequential)] internal struct NativePoint { public int X, Y; }
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint operation);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);

    /// <summary>
    /// Reads the desktop rectangle from four system metrics and throws if it is empty or over
    /// 64,000,000 pixels, which also caps Capture's buffer at 256,000,000 bytes.
    /// </summary>
    internal static Int32Rect DesktopBounds()
    {
        var bounds = new Int32Rect(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));
        return bounds.Width <= 0 || bounds.Height <= 0 || (long)bounds.Width * bounds.Height > 64000000 ? throw new InvalidOperationException(UiText.Get("FeedbackCaptureUnavailable")) : bounds;
    }

    /// <summary>
    /// Throws Win32Exception carrying the last error when the position can't be read.
    /// </summary>
    internal static NativePoint CursorPosition() => GetCursorPos(out var value) ? value : throw new Win32Exception();
    internal static void SetVisible(Window window, bool visible) => ShowWindow(new WindowInteropHelper(window).Handle, visible ? 4 : 0);
    internal static void Place(IntPtr hwnd, Int32Rect bounds) { if (!SetWindowPos(hwnd, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0040)) throw new Win32Exception(); }
    /// <summary>
    /// Copies the screen area in bounds into a frozen 96-DPI Bgr32 bitmap. Pixels are blitted into
    /// a memory bitmap, read into a managed array and rebuilt, so the result is built from that
    /// array rather than from the GDI handles freed below; freezing lets it be used from other
    /// threads.
    /// </summary>
    internal static BitmapSource Capture(Int32Rect bounds)
    {
        var screen = GetDC(IntPtr.Zero); IntPtr memory = 0, bitmap = 0, old = 0;
        try
        {
            // Any failure throws before later handles are created; the finally block frees only
            // the handles that were set.
            if (screen == IntPtr.Zero || (memory = CreateCompatibleDC(screen)) == 0 || (bitmap = CreateCompatibleBitmap(screen, bounds.Width, bounds.Height)) == 0) throw new Win32Exception();
            // The previous object is kept so finally can select it back in before deleting the
            // bitmap.
            old = SelectObject(memory, bitmap);
            if (old == 0 || old == new IntPtr(-1) || !BitBlt(memory, 0, 0, bounds.Width, bounds.Height, screen, bounds.X, bounds.Y, 0x40CC0020)) throw new Win32Exception();
            var raw = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Stride is width times 4 bytes for Bgr32; checked arithmetic throws OverflowException
            // instead of wrapping to a short buffer.
            var stride = checked(raw.PixelWidth * 4); var converted = new FormatConvertedBitmap(raw, PixelFormats.Bgr32, null, 0); var pixels = new byte[checked(stride * raw.PixelHeight)]; converted.CopyPixels(pixels, stride, 0);
            var copy = System.Windows.Media.Imaging.BitmapSource.Create(raw.PixelWidth, raw.PixelHeight, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
            copy.Freeze(); return copy;
        }
        finally { if (old != 0 && old != new IntPtr(-1)) SelectObject(memory, old); if (bitmap != 0) DeleteObject(bitmap); if (memory != 0) DeleteDC(memory); if (screen != 0) ReleaseDC(IntPtr.Zero, screen); }
    }
}

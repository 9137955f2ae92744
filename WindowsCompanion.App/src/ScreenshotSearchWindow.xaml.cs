/*
 * Captures a screen region and hands it off for search. One capture runs when the window loads,
 * unless captureOnLoad is false. The bitmap is kept in Screenshot and shown in the preview, and
 * buttons then copy the image and open the browser, or copy a preset question. While _busy is set,
 * RefreshState disables the buttons, the click handlers return early and closing is cancelled.
 * Capture and handoff services can be injected; otherwise the default implementations are created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
namespace WindowsCompanion.App;
public partial class ScreenshotSearchWindow : Window
{
private readonly IScreenRegionCapture _capture;
private readonly IScreenshotSearchHandoff _handoff;
private bool _busy, _started;

public BitmapSource? Screenshot { get; private set; }
public ScreenshotSearchWindow(IScreenRegionCapture? capture = null, IScreenshotSearchHandoff? handoff = null, bool captureOnLoad = true)
{
    _capture = capture ?? new ScreenRegionCapture();
    _handoff = handoff ?? new ScreenshotSearchHandoff();
    InitializeComponent();
    ((ThemePalette)Resources["Palette"]).Attach(Resources);
    // Shrinks the designed size to fit the work area with a 24-pixel margin; for example, a
    // 900-high window on an 800-high work area becomes 776.
    Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
    Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
    RefreshState();
    // _started keeps the load capture to a single run even if Loaded fires again.
    Loaded += async (_, _) => { if (_started) return; _started = true; if (captureOnLoad) await CaptureAsync(); };
    // Closing is refused while a capture is in progress.
    Closing += (_, e) => { if (_busy) e.Cancel = true; };
    Closed += (_, _) => { Screenshot = null; ScreenshotPreview.Source = null; };
}

public async Task CaptureAsync()
{
    // Reentry guard, so a second request during a capture does nothing.
    if (_busy) return;
    _busy = true; RefreshState();
    SearchStatus.Text = UiText.Get("ScreenshotSearchCapturing");
    // Any failure except OutOfMemoryException only shows a status message. The finally always
    // clears _busy, and moves focus to the open button whenever an image exists, new or earlier.
    try
    {
        // A null result means the selection was cancelled; Screenshot keeps any earlier capture.
        var screenshot = await _capture.CaptureAsync(this, Owner, hideApp: true);
        if (screenshot is null) { SearchStatus.Text = UiText.Get("ScreenshotSearchCancelled"); return; }
        Screenshot = screenshot; ScreenshotPreview.Source = screenshot;
        ImageSizeText.Text = UiText.Format("ScreenshotSearchSize", screenshot.PixelWidth, screenshot.PixelHeight);
        SearchStatus.Text = "";
    }
    catch (Exception ex) when (ex is not OutOfMemoryException) { SearchStatus.Text = UiText.Get("ScreenshotSearchCaptureFailed"); }
    finally { _busy = false; RefreshState(); if (Screenshot is not null) OpenGoogleButton.Focus(); }
}

private async void CaptureClick(object sender, RoutedEventArgs e) => await CaptureAsync();
private void OpenGoogleClick(object sender, RoutedEventArgs e)
{
    // The image copy must succeed before the browser is opened; a copy failure returns without
    // opening it.
    if (_busy || Screenshot is null) return;
    try { _handoff.CopyImage(Screenshot); }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    { SearchStatus.Text = UiText.Get("ScreenshotSearchCopyFailed"); return; }
    // The copied message appears only after the browser launch succeeds.
    try { _handoff.OpenAiMode(); SearchStatus.Text = UiText.Get("ScreenshotSearchImageCopied"); }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    { SearchStatus.Text = UiText.Get("ScreenshotSearchBrowserFailed"); }
}

private void QuestionClick(object sender, RoutedEventArgs e)
{
    // The question text comes from the clicked button's Tag; a button without a string Tag is
    // ignored.
    if (_busy || Screenshot is null || sender is not Button { Tag: string question }) return;
    try
    {
        _handoff.CopyQuestion(question);
        SearchStatus.Text = UiText.Format("ScreenshotSearchQuestionCopied", question);
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    { SearchStatus.Text = UiText.Get("ScreenshotSearchCopyFailed"); }
}

private void RefreshState()
{
    CaptureButton.IsEnabled = CloseButton.IsEnabled = !_busy;
    // Search actions need both an idle window and a captured image.
    OpenGoogleButton.IsEnabled = QuestionButtons.IsEnabled = !_busy && Screenshot is not null;
    CaptureButton.Content = UiText.Get(Screenshot is null ? "ScreenshotSearchCapture" : "ScreenshotSearchRetake");
    EmptyPreview.Visibility = Screenshot is null ? Visibility.Visible : Visibility.Collapsed;
}
private void CloseClick(object sender, RoutedEventArgs e) => Close();
}

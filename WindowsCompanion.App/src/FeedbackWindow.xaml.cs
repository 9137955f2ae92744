/*
 * Collects a reaction, a message and a limited number of captured screenshots into a
 * FeedbackDraft, then sends it through an IFeedbackSender. Sending takes two Submit clicks: the
 * first switches to a locked review mode, and the second builds the submission and sends it, while
 * Back returns to editing. Three pieces of state (capturing, a non-null sending token source,
 * review) gate the controls through RefreshState, which also rebuilds the image list on each call.
 * Closing is blocked during capture, turned into cancellation during a send, and confirmed when
 * unsent content would be lost.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public partial class FeedbackWindow : Window
{
    private readonly FeedbackDraft _draft = new();
    private readonly IFeedbackSender _sender;
    private readonly IFeedbackCapture _capture;
    /// <summary>
    /// True only when the constructor created the sender itself, so the Closed handler disposes
    /// that sender and never an injected one.
    /// </summary>
    private readonly bool _ownsSender;
    private readonly HelpArticle? _article;
    private readonly string _appVersion;
    /// <summary>
    /// Non-null exactly while a send is running; it serves as the "sending" flag and as the handle
    /// that the Close button and window closing use to cancel.
    /// </summary>
    private CancellationTokenSource? _sending;
    private bool _review;
    private bool _capturing;
    /// <summary>
    /// Set after a successful send so BeforeClosing skips the discard prompt.
    /// </summary>
    private bool _completed;

    public FeedbackDraft Draft => _draft;

    public FeedbackWindow(
        HelpArticle? article,
        IFeedbackSender? sender = null,
        IFeedbackCapture? capture = null,
        ImageSource? articleImage = null)
    {
        _article = article;
        _sender = sender ?? new FeedbackSender();
        _ownsSender = sender is null;
        _capture = capture ?? new FeedbackCapture();
        _appVersion = typeof(FeedbackWindow).Assembly.GetName().Version?.ToString() ?? "0.1.0.0";
        InitializeComponent();
        // Keeps the window inside the work area with a 24-pixel margin; for example, a height of
        // 900 on a 768-pixel work area becomes 744.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        ((ThemePalette)Resources["Palette"]).Attach(Resources);
        SubjectText.Text = article?.Title ?? UiText.Get("FeedbackGeneral");
        // The picture is shown only for an article subject, and its accessible name falls back to
        // the title when the article has no alt text.
        if (article is not null && articleImage is not null)
        {
            SubjectImage.Source = articleImage;
            SubjectImage.Visibility = Visibility.Visible;
            AutomationProperties.SetName(SubjectImage, article.ImageAlt ?? article.Title);
        }
        MetadataText.Text = UiText.Format(
            "FeedbackMetadata",
            article?.Id ?? "—",
            _appVersion,
            CultureInfo.CurrentUICulture.Name,
            article?.Locale ?? "—");
        // Sets the initial enabled states and character count before the closing handlers are
        // attached.
        RefreshState();
        Closing += BeforeClosing;
        // Clears the draft, rendered thumbnails and typed text once the window is gone.
        Closed += (_, _) =>
        {
            _draft.Clear();
            ImageList.Children.Clear();
            MessageInput.Clear();
            if (_ownsSender)
            {
                (_sender as IDisposable)?.Dispose();
            }
        };
    }

    /// <summary>
    /// Radio buttons carry their reaction key in Tag. The null check skips the refresh when Checked
    /// fires while XAML is still loading and later named controls are not yet assigned.
    /// </summary>
    private void ReactionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string reaction })
        {
            _draft.SetReaction(reaction);
        }
        if (SubmitButton is not null)
        {
            RefreshState();
        }
    }

    private void MessageChanged(object sender, TextChangedEventArgs e)
    {
        // Same load-time guard as ReactionChanged: TextChanged can fire before these fields are
        // set.
        if (MessageInput is null || CharacterCount is null)
        {
            return;
        }
        _draft.SetMessage(MessageInput.Text);
        // MessageLength matches MaxLength on MessageInput, so the count cannot exceed it.
        CharacterCount.Text = UiText.Format("FeedbackCharacterCount", MessageInput.Text.Length, FeedbackLimits.MessageLength);
    }

    private void RefreshState()
    {
        // Capture and send both count as busy and lock editing.
        var busy = _capturing || _sending is not null;
        // In review the reaction and message are locked, so what was reviewed is what gets sent.
        ReactionPanel.IsEnabled = !busy && !_review;
        MessageInput.IsReadOnly = busy || _review;
        CaptureOptions.Visibility = _review ? Visibility.Collapsed : Visibility.Visible;
        CaptureOptions.IsEnabled = !busy;
        // Add is disabled once the limit is reached, and CaptureImage checks the limit again.
        AddImageButton.IsEnabled = !busy && _draft.Images.Count < FeedbackLimits.Images;
        SubmitButton.IsEnabled = !busy && _draft.CanSend;
        SubmitButton.Content = UiText.Get(_review ? "FeedbackSend" : "FeedbackReview");
        BackToEditButton.Visibility = _review ? Visibility.Visible : Visibility.Collapsed;
        BackToEditButton.IsEnabled = !busy;
        // Close is disabled only during capture. During a send it stays enabled, is relabelled as
        // cancel, and is handled by CloseClick.
        CloseButton.IsEnabled = !_capturing;
        CloseButton.Content = UiText.Get(_sending is null ? "FeedbackClose" : "FeedbackCancelSend");
        ReviewBox.Visibility = _review ? Visibility.Visible : Visibility.Collapsed;
        CharacterCount.Text = UiText.Format("FeedbackCharacterCount", _draft.Message.Length, FeedbackLimits.MessageLength);
        RenderImages();
    }

    private void RenderImages()
    {
        // Cards are rebuilt from scratch, so the buttons and indices always match the current
        // draft order.
        ImageList.Children.Clear();
        for (var index = 0; index < _draft.Images.Count; index++)
        {
            // A for loop shares one variable across iterations, so each lambda needs its own copy
            // to keep its card's position.
            var capturedIndex = index;
            var image = _draft.Images[index];
            var panel = new StackPanel { Width = 200, Margin = new Thickness(3, 0, 8, 12) };
            var preview = new Button
            {
                Padding = new Thickness(3),
                Height = 112,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new Image { Source = Decode(image, 380), Stretch = Stretch.Uniform },
                IsEnabled = !_capturing && _sending is null,
            };
            AutomationProperties.SetName(preview, UiText.Format("FeedbackPreviewName", index + 1));
            preview.Click += (_, _) => ShowPreview(image, capturedIndex + 1);
            panel.Children.Add(preview);
            panel.Children.Add(new TextBlock
            {
                Text = UiText.Format("FeedbackImageSize", index + 1, image.Width, image.Height),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 4),
            });
            // Retake and Remove are hidden in review mode.
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Visibility = _review ? Visibility.Collapsed : Visibility.Visible };
            var retake = new Button
            {
                Content = UiText.Get("FeedbackRetake"),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 0, 5, 0),
                IsEnabled = !_capturing && _sending is null,
            };
            AutomationProperties.SetName(retake, UiText.Format("FeedbackRetakeName", index + 1));
            retake.Click += async (_, _) => await CaptureImage(capturedIndex);
            var remove = new Button
            {
                Content = UiText.Get("FeedbackRemove"),
                Padding = new Thickness(8, 5, 8, 5),
                IsEnabled = !_capturing && _sending is null,
            };
            AutomationProperties.SetName(remove, UiText.Format("FeedbackRemoveName", index + 1));
            remove.Click += (_, _) =>
            {
                // After removal, RefreshState re-renders the list, so later cards shift down and
                // their handlers pick up the new positions.
                _draft.Remove(capturedIndex);
                FeedbackStatus.Text = "";
                RefreshState();
            };
            buttons.Children.Add(retake);
            buttons.Children.Add(remove);
            panel.Children.Add(buttons);
            ImageList.Children.Add(panel);
        }
    }

    /// <summary>
    /// Decodes stored JPEG bytes; width 0 keeps full size, and a positive width scales the decoded
    /// image down with height following the aspect ratio. OnLoad reads the whole image during
    /// EndInit so the stream can be disposed on return, and Freeze makes the bitmap immutable and
    /// usable from any thread.
    /// </summary>
    public static BitmapSource Decode(FeedbackImage image, int width = 0)
    {
        using var memory = new MemoryStream(image.Jpeg.ToArray(), false);
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        if (width > 0)
        {
            source.DecodePixelWidth = width;
        }
        source.StreamSource = memory;
        source.EndInit();
        source.Freeze();
        return source;
    }

    private void ShowPreview(FeedbackImage image, int number)
    {
        // Stretch.None shows the image at its natural pixel size, and the scroll viewer handles
        // images larger than the window.
        var viewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Image
            {
                Source = Decode(image),
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            },
        };
        SmoothWheelScroll.SetIsEnabled(viewer, true);
        // The modal preview is capped at 1100×800 or the work area, whichever is smaller.
        var window = new Window
        {
            Owner = this,
            Title = UiText.Format("FeedbackPreviewName", number),
            Content = viewer,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = Math.Min(1100, SystemParameters.WorkArea.Width),
            Height = Math.Min(800, SystemParameters.WorkArea.Height),
            ShowInTaskbar = false,
        };
        // A resource reference lets the background follow the theme brush rather than a fixed
        // colour.
        window.SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Close();
            }
        };
        window.ShowDialog();
    }

    private async void AddImageClick(object sender, RoutedEventArgs e)
    {
        await CaptureImage(null);
    }

    /// <summary>
    /// A null replace adds a new image, and an index retakes that image in place. Because
    /// &amp;&amp; binds tighter than ||, the limit check applies only to adds, so a retake still
    /// works at the limit.
    /// </summary>
    private async Task CaptureImage(int? replace)
    {
        if (_capturing || _review || _sending is not null || replace is null && _draft.Images.Count >= FeedbackLimits.Images)
        {
            return;
        }
        _capturing = true;
        FeedbackStatus.Text = "";
        RefreshState();
        try
        {
            // A null result means nothing was captured, and the draft is left unchanged.
            var image = await _capture.CaptureAsync(this, Owner, HideAppCheck.IsChecked == true);
            if (image is not null)
            {
                if (replace is int index)
                {
                    _draft.Replace(index, image);
                }
                else
                {
                    _draft.Add(image);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            FeedbackStatus.Text = exception is InvalidOperationException
                ? exception.Message
                : UiText.Get("FeedbackCaptureUnavailable");
        }
        finally
        {
            // Always runs, so controls are re-enabled even after a failed capture.
            _capturing = false;
            RefreshState();
        }
    }

    private void BackToEditClick(object sender, RoutedEventArgs e)
    {
        _review = false;
        FeedbackStatus.Text = "";
        RefreshState();
    }

    /// <summary>
    /// The first valid click only enters review. Only a click while already in review sends.
    /// </summary>
    private async void SubmitClick(object sender, RoutedEventArgs e)
    {
        if (!_draft.CanSend || _capturing || _sending is not null)
        {
            return;
        }
        if (!_review)
        {
            _review = true;
            FeedbackStatus.Text = UiText.Get("FeedbackReviewHint");
            RefreshState();
            return;
        }
        // A missing article gives empty strings rather than nulls in the submission.
        var submission = _draft.CreateSubmission(
            _article?.Id ?? "",
            _article?.Title ?? "",
            _article?.Locale ?? "",
            _appVersion,
            CultureInfo.CurrentUICulture.Name);
        // Created before RefreshState so editing locks and Close turns into cancel for the
        // duration of the send.
        _sending = new CancellationTokenSource();
        FeedbackStatus.Text = UiText.Get("FeedbackSending");
        RefreshState();
        FeedbackSendResult result;
        try
        {
            result = await _sender.SendAsync(submission, _sending.Token);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any sender exception becomes a "network" error, which shows the generic failure text
            // below.
            result = new FeedbackSendResult(false, "network");
        }
        finally
        {
            // Cleared before the result is handled, so the next RefreshState re-enables the
            // controls.
            _sending.Dispose();
            _sending = null;
        }
        if (result.Success)
        {
            // Set before Close so BeforeClosing neither cancels nor prompts.
            _completed = true;
            _draft.Clear();
            MessageBox.Show(this, UiText.Get("FeedbackThanks"), UiText.Get("FeedbackTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return;
        }
        // Only "rate-limit" and "cancelled" have their own text; every other error code shows the
        // generic failure.
        FeedbackStatus.Text = UiText.Get(result.Error switch
        {
            "rate-limit" => "FeedbackRateLimit",
            "cancelled" => "FeedbackCancelled",
            _ => "FeedbackSendFailed",
        });
        RefreshState();
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        // During a send, Close only cancels; the window stays open and SubmitClick reports the
        // outcome.
        if (_sending is not null)
        {
            _sending.Cancel();
            return;
        }
        Close();
    }

    /// <summary>
    /// Handles every close route, including the title bar. While sending, the first close only
    /// cancels the send, so a second close is needed.
    /// </summary>
    private void BeforeClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_capturing)
        {
            e.Cancel = true;
            return;
        }
        if (_sending is not null)
        {
            _sending.Cancel();
            e.Cancel = true;
            return;
        }
        // The discard prompt defaults to No, and only an explicit Yes lets unsent content be
        // discarded.
        if (!_completed && _draft.HasContent && MessageBox.Show(
            this,
            UiText.Get("FeedbackDiscardPrompt"),
            UiText.Get("FeedbackTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
    }
}

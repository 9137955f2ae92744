/*
 * Declares an asynchronous capture that returns a feedback image or null.
 */
using System.Windows;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public interface IFeedbackCapture
{
    Task<FeedbackImage?> CaptureAsync(
        Window feedbackWindow,
        Window? mainWindow,
        bool hideApp);
}

using System.Windows.Media.Imaging;

namespace WindowsCompanion.App;

/// <summary>
/// Provides the Windows actions needed by the inline screenshot-search bar.
/// </summary>
public interface IScreenshotSearchHandoff
{
    /// <summary>Places the captured Shift+Win+S screenshot onto the clipboard.</summary>
    void CopyImage(BitmapSource image);

    /// <summary>Places the visible search question onto the Windows clipboard.</summary>
    void CopyQuestion(string question);

    /// <summary>Opens the standard Search experience in its AI mode.</summary>
    void OpenAiMode();
}

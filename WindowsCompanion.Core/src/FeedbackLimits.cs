namespace WindowsCompanion.Core;

/// <summary>
/// Shared caps of the feedback model, the feedback window and its screen capture.
/// </summary>
public static class FeedbackLimits
{
    public static readonly Uri Endpoint = new("https://feedback.example/windows-companion/feedback/receive.php");

    public const int Images = 3;

    public const int MessageLength = 2000;

    public const int ArticleIdLength = 128;

    public const int ImageBytes = 2097152;

    public const int ImageDimension = 8192;

    public const long ImagePixels = 24000000L;

    /// <summary>
    /// Exact, case-sensitive match against three reactions; null and empty are rejected.
    /// </summary>
    public static bool IsReaction(string? value)
    {
        if (value != "helpful" && value != "not-working")
        {
            return value == "unclear";
        }

        return true;
    }
}

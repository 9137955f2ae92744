/*
 * Contract for sending one feedback submission asynchronously, honoring cancellation, and
 * returning a send result.
 */
namespace WindowsCompanion.Core;

public interface IFeedbackSender
{
    Task<FeedbackSendResult> SendAsync(FeedbackSubmission submission, CancellationToken cancellationToken);
}

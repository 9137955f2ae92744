/*
 * Metadata plus screenshots of one draft, as FeedbackDraft.CreateSubmission returns.
 */
namespace WindowsCompanion.Core;

public sealed record FeedbackSubmission(FeedbackMetadata Metadata, IReadOnlyList<FeedbackImage> Images);

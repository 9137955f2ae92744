/*
 * Outcome of a send; Error defaults to empty when not given.
 */
namespace WindowsCompanion.Core;

public sealed record FeedbackSendResult(bool Success, string Error = "");

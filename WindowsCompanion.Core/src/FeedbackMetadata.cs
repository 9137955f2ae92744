/*
 * Flat fields sent with one submission; the article fields may be null.
 */
namespace WindowsCompanion.Core;

public sealed record FeedbackMetadata(int SchemaVersion, string SubmissionId, string Reaction, string Message, string? ArticleId, string? ArticleTitle, string? ArticleLocale, string AppVersion, string UiLanguage);

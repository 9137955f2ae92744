using System.Text.Json.Serialization;

namespace WindowsCompanion.Core;

/// <summary>
/// Deserialization fails if any field but Image and ImageAlt is missing; Body holds the
/// line-based markup that ArticleRenderer renders.
/// </summary>
public sealed record HelpArticle
{
    [JsonRequired]
    public string Id { get; init; } = "";

    [JsonRequired]
    public string Locale { get; init; } = "";

    [JsonRequired]
    public string Title { get; init; } = "";

    [JsonRequired]
    public string Body { get; init; } = "";

    public string? Image { get; init; }

    public string? ImageAlt { get; init; }

    [JsonRequired]
    public IReadOnlyList<string> Actions { get; init; } = [];

    [JsonRequired]
    public IReadOnlyList<SourceReference> Sources { get; init; } = [];

    [JsonRequired]
    public ContentReview Review { get; init; } = new();
}

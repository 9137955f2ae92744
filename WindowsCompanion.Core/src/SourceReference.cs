/*
 * Titled link; deserialization throws unless both Title and Url are present.
 */
using System.Text.Json.Serialization;

namespace WindowsCompanion.Core;

public sealed record SourceReference
{
    [JsonRequired]
    public string Title { get; init; } = "";

    [JsonRequired]
    public string Url { get; init; } = "";
}

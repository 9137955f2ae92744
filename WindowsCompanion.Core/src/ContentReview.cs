/*
 * Four text sections of a review; System.Text.Json deserialization throws when any of the
 * properties is missing from the input.
 */
using System.Text.Json.Serialization;

namespace WindowsCompanion.Core;

public sealed record ContentReview
{
    [JsonRequired]
    public string SourceCheck { get; init; } = "";

    [JsonRequired]
    public string Walkthrough { get; init; } = "";

    [JsonRequired]
    public string Usability { get; init; } = "";

    [JsonRequired]
    public string Notes { get; init; } = "";
}

/*
 * Glossary term for one locale; deserialization throws if Id, Locale, Term or Definition is
 * missing, while Reading may be omitted and stays null.
 */
using System.Text.Json.Serialization;

namespace WindowsCompanion.Core;

public sealed record GlossaryEntry
{
    [JsonRequired]
    public string Id { get; init; } = "";

    [JsonRequired]
    public string Locale { get; init; } = "";

    [JsonRequired]
    public string Term { get; init; } = "";

    public string? Reading { get; init; }

    [JsonRequired]
    public string Definition { get; init; } = "";
}

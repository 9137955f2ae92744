using System.Text.Json;

namespace WindowsCompanion.Core;

/// <summary>
/// The shipped articles and glossary, one of each id, in the UI language where the content has it
/// and in DefaultLanguage otherwise. Each item keeps its own Locale, so the UI can label a fallback.
/// </summary>
public sealed class HelpContent
{
    public const string DefaultLanguage = "en";

    private HelpContent(IReadOnlyList<HelpArticle> articles, IReadOnlyList<GlossaryEntry> glossary)
    {
        Articles = articles;
        Glossary = glossary;
    }

    public IReadOnlyList<HelpArticle> Articles { get; }

    public IReadOnlyList<GlossaryEntry> Glossary { get; }

    /// <summary>
    /// Reads directory/articles.json and directory/glossary.json. A missing required field throws
    /// the JsonException; language is a culture name such as "ja-JP", "en-US" or "".
    /// </summary>
    public static HelpContent Load(string directory, string language)
    {
        var articles = Read<HelpArticle>(Path.Combine(directory, "articles.json"));
        var glossary = Read<GlossaryEntry>(Path.Combine(directory, "glossary.json"));
        return new HelpContent(
            Pick(articles, article => article.Id, article => article.Locale, language),
            Pick(glossary, entry => entry.Id, entry => entry.Locale, language));
    }

    public HelpArticle? FindArticle(string id) => Articles.FirstOrDefault(article => article.Id == id);

    public GlossaryEntry? FindTerm(string id) => Glossary.FirstOrDefault(entry => entry.Id == id);

    private static T[] Read<T>(string path) =>
        JsonSerializer.Deserialize<T[]>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new JsonException($"{path} holds null instead of an array.");

    private static T[] Pick<T>(IEnumerable<T> items, Func<T, string> id, Func<T, string> locale, string language)
        where T : class
    {
        var wanted = TwoLetterLanguage(language);
        // GroupBy keeps the order in which each id first appears, so the file order stands. An id
        // with neither language is left out.
        return items
            .GroupBy(id, StringComparer.Ordinal)
            .Select(group =>
                group.FirstOrDefault(item => TwoLetterLanguage(locale(item)) == wanted)
                ?? group.FirstOrDefault(item => TwoLetterLanguage(locale(item)) == DefaultLanguage))
            .OfType<T>()
            .ToArray();
    }

    // Only the language part counts, so "ja-JP" and "ja" pick the same content.
    private static string TwoLetterLanguage(string name) => name.Split('-')[0].ToLowerInvariant();
}

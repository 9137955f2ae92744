using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using WindowsCompanion.Core;

namespace WindowsCompanion.Core.Tests;

public class HelpContentTests
{
    // Walks up from this source file rather than the test assembly, because --artifacts-path can
    // put the build output outside the repository.
    private static string ContentDirectory([CallerFilePath] string file = "")
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(file)!);
        while (!File.Exists(Path.Combine(directory.FullName, "WindowsCompanion.slnx")))
        {
            directory = directory.Parent!;
        }
        return Path.Combine(directory.FullName, "WindowsCompanion.App", "Content");
    }

    [Theory]
    [InlineData("en")]
    [InlineData("ja-JP")]
    public void ShippedContentLoadsAndEveryLinkResolves(string language)
    {
        var directory = ContentDirectory();
        var content = HelpContent.Load(directory, language);
        bool FigureExists(string id) => File.Exists(Path.Combine(directory, "figures", id + ".png"));
        Assert.NotEmpty(content.Articles);
        var kinds = new HashSet<string>();
        foreach (var article in content.Articles)
        {
            Assert.True(article.Image is null || FigureExists(article.Image), article.Image);
            Assert.All(article.Sources, source => Assert.Equal("https", new Uri(source.Url).Scheme));
            foreach (Match link in Regex.Matches(article.Body, @"\]\((term|article|action|figure):([a-z0-9]+(?:-[a-z0-9]+)*)\)"))
            {
                var kind = link.Groups[1].Value;
                var id = link.Groups[2].Value;
                kinds.Add(kind);
                var resolves = kind switch
                {
                    "term" => content.FindTerm(id) is not null,
                    "article" => content.FindArticle(id) is not null,
                    "figure" => FigureExists(id),
                    _ => SafeActions.Ids.Contains(id) && article.Actions.Contains(id),
                };
                Assert.True(resolves, $"{article.Id} ({article.Locale}): {link.Value}");
            }
        }
        Assert.Equal(4, kinds.Count);
    }

    [Fact]
    public void MissingRequiredFieldFailsTheLoad()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(directory, "glossary.json"), "[]");
            File.WriteAllText(Path.Combine(directory, "articles.json"),
                """[{ "id": "a", "locale": "en", "title": "A", "body": "", "actions": [], "sources": [] }]""");
            Assert.Throws<JsonException>(() => HelpContent.Load(directory, "en"));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Theory]
    [InlineData("ja-JP", "ja")]
    [InlineData("en-US", "en")]
    [InlineData("", "en")]
    public void PicksTheLanguageElseEnglish(string language, string expected)
    {
        var content = HelpContent.Load(ContentDirectory(), language);
        Assert.Equal(expected, content.FindArticle("take-a-screenshot")!.Locale);
        Assert.Equal(expected, content.FindTerm("print-screen")!.Locale);
        Assert.Equal("en", content.FindArticle("find-downloaded-files")!.Locale);
        Assert.Equal("en", content.FindTerm("snipping-tool")!.Locale);
        Assert.Equal(["take-a-screenshot", "find-downloaded-files", "change-text-size"], content.Articles.Select(article => article.Id));
    }

    [Theory]
    [InlineData("![A toolbar](figure:snipping-toolbar)", "snipping-toolbar", "A toolbar")]
    [InlineData("![A toolbar](toolbar.png)", null, null)]
    [InlineData("See ![A toolbar](figure:snipping-toolbar) here", null, null)]
    public void ParseLineReadsOnlyWholeFigureLines(string line, string? id, string? alt)
    {
        var figure = ArticleFigures.ParseLine(line);
        Assert.Equal(id, figure?.Id);
        Assert.Equal(alt, figure?.Alt);
    }
}

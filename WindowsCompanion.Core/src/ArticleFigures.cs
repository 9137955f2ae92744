using System.Text.RegularExpressions;

namespace WindowsCompanion.Core;

/// <summary>
/// A figure line's figure id and its alternative text.
/// </summary>
public sealed record ArticleFigure(string Id, string Alt);

public static class ArticleFigures
{
    // The whole line must be the figure, so an image with text around it stays a paragraph. Ids
    // follow the same pattern as ArticleRenderer's links.
    private static readonly Regex FigurePattern = new(@"\A!\[([^\[\]\r\n]+)\]\(figure:([a-z0-9]+(?:-[a-z0-9]+)*)\)\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the figure in a line such as "![alt text](figure:figure-id)", or null for any other line.
    /// </summary>
    public static ArticleFigure? ParseLine(string line)
    {
        var match = FigurePattern.Match(line);
        return match.Success ? new ArticleFigure(match.Groups[2].Value, match.Groups[1].Value) : null;
    }
}

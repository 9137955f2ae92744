using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WindowsCompanion.App;

/// <summary>
/// Hyperlinks used in user-visible prose all share one visible affordance,
/// so ordinary cross references cannot be mistaken for external navigation.
/// </summary>
public static class ContentLinks
{
    /// <summary>
    /// Action links end with a non-breaking space and an arrow. This marks them apart from internal
    /// links, and the arrow cannot wrap onto its own line.
    /// </summary>
    public static Hyperlink CreateAction(string text)
    {
        var link=Create(text);
        link.Inlines.Add(new Run("\u00A0↗"){FontFamily=new FontFamily("Segoe UI Symbol"),FontSize=13,BaselineAlignment=BaselineAlignment.Center});
        return link;
    }
    public static Hyperlink CreateSearch(string query)
    {
        var link=Create(UiText.Format("WebSearchLabel",query));link.ToolTip=UiText.Get("GoogleSearchHelp");return link;
    }
    public static Hyperlink Create(string text)
    {
        var link=new Hyperlink(new Run(text));
        link.TextDecorations=TextDecorations.Underline;
        // A resource reference, rather than a fixed brush, lets the colour follow theme changes.
        link.SetResourceReference(TextElement.ForegroundProperty,"HyperlinkForeground");
        return link;
    }
}

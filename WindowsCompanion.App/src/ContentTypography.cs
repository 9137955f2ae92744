using System.Windows.Media;

namespace WindowsCompanion.App;

/// <summary>
/// Chooses an installed Japanese textbook font family for Japanese locales without
/// putting font filenames in shared article or help content. Other locales, and
/// machines without such a family, fall back to the system message font.
/// </summary>
public static class ContentTypography
{
    /// <summary>
    /// Installed fonts are enumerated once, on first use, and then reused. Families installed later
    /// are not seen.
    /// </summary>
    private static readonly Lazy<string[]> InstalledFamilies=new(()=>Fonts.SystemFontFamilies.Select(f=>f.Source).ToArray());

    public static FontFamily ForLocale(string locale)=>
        new(SelectFamilyName(locale,InstalledFamilies.Value,System.Windows.SystemFonts.MessageFontFamily.Source));

    public static string SelectFamilyName(string locale,IEnumerable<string> installedFamilies,string fallback)
    {
        // Only "ja" or a "ja-" prefix, in any case, qualifies. "jpn" and null both get the
        // fallback.
        if(locale is null||!locale.Equals("ja",StringComparison.OrdinalIgnoreCase)&&!locale.StartsWith("ja-",StringComparison.OrdinalIgnoreCase))return fallback;
        var installed=new HashSet<string>(installedFamilies,StringComparer.OrdinalIgnoreCase);
        // Candidates are in preference order, and the first installed one wins.
        foreach(var candidate in new[]{"UD Digi Kyokasho NP","UD Digi Kyokasho NP-R"})
            if(installed.Contains(candidate))return candidate;
        return fallback;
    }
}

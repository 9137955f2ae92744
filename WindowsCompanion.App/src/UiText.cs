/*
 * Looks up localized UI strings from the embedded UiStrings resources and formats them with the
 * current culture. A markup extension exposes them to XAML. A missing key throws rather than
 * yielding blank text.
 */
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace WindowsCompanion.App;

public static class UiText
{
    private static readonly ResourceManager Resources =
        new("WindowsCompanion.App.Resources.UiStrings", typeof(UiText).Assembly);

    /// <summary>
    /// ProductName bypasses the resources and comes from DistributionInfo, and the culture defaults
    /// to the current UI culture.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null) =>
        key == "ProductName"
            ? DistributionInfo.ProductName
            : Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture)
                ?? throw new MissingManifestResourceException("Missing UI resource: " + key);

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    public static string ArticleCount(int count) => Format(count == 1 ? "CountOne" : "CountOther", count);

    /// <summary>
    /// Returns empty when both locales share a language, so en-GB content for an en-US request gets
    /// no label. Otherwise the content language is named in its native form under a Japanese UI and
    /// in English elsewhere.
    /// </summary>
    public static string ContentLanguage(string locale, string requestedLocale)
    {
        var contentCulture = CultureInfo.GetCultureInfo(locale);
        var requestedCulture = CultureInfo.GetCultureInfo(requestedLocale);
        if (contentCulture.TwoLetterISOLanguageName == requestedCulture.TwoLetterISOLanguageName)
        {
            return "";
        }

        var language = CultureInfo.GetCultureInfo(contentCulture.TwoLetterISOLanguageName);
        string name = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja"
            ? language.NativeName
            : language.EnglishName;
        return Format("ContentLanguage", name);
    }
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class UiTextExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        UiText.Get(Key);
}

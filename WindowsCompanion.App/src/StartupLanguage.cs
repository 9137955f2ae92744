/*
 * Applies a UI language override given as a culture name, setting both the current UI culture and
 * the default for new threads. It returns false and changes nothing for blank or unknown names and
 * for the invariant culture.
 */
using System.Globalization;

namespace WindowsCompanion.App;

public static class StartupLanguage
{
    public const string EnvironmentVariable = "WINDOWS_COMPANION_UI_LANGUAGE";

    public static bool ApplyOverride(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return false;
        try
        {
            var culture = CultureInfo.GetCultureInfo(language);
            if (culture.Equals(CultureInfo.InvariantCulture)) return false;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            return true;
        }
        catch (CultureNotFoundException) { return false; }
    }
}

/*
 * Builds the app's per-user folder under local application data and the window-settings and
 * reading-library JSON paths inside it.
 */
using System.IO;

namespace WindowsCompanion.App;

internal static class UserDataPaths
{
    internal static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "solmetia",
        "WindowsCompanionVector");

    internal static string WindowSettings => Path.Combine(DirectoryPath, "window.json");
    internal static string ReadingLibrary => Path.Combine(DirectoryPath, "reading-library.json");
}

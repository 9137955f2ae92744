using System.Globalization;
using System.IO;
using System.Windows;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public partial class App : Application
{
    /// <summary>
    /// The help content ships beside the program.
    /// </summary>
    internal static string ContentDirectory => Path.Combine(AppContext.BaseDirectory, "Content");

    private void AppStartup(object sender, StartupEventArgs e)
    {
        // Before any window or content, so both follow the override.
        StartupLanguage.ApplyOverride(Environment.GetEnvironmentVariable(StartupLanguage.EnvironmentVariable));
        var content = HelpContent.Load(ContentDirectory, CultureInfo.CurrentUICulture.Name);
        var window = new MainWindow(content, new ReadingLibrary(UserDataPaths.ReadingLibrary));
        // The coordinator checks the licence when the window loads and disposes itself on close.
        _ = new LicenseCoordinator(window, new VectorLicenseService());
        window.Show();
    }
}

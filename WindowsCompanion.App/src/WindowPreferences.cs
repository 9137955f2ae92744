/*
 * Persists the main window's size, position and maximized state, plus a list width, as JSON. Load
 * falls back to defaults for a missing, oversized or damaged file. Restore fits the stored values
 * to the current screens, and Save writes through a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace WindowsCompanion.App;

public sealed class WindowPreferences
{
    /// <summary>
    /// A NaN position means none was saved, which makes Restore center the window.
    /// </summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 1140;
    public double Height { get; set; } = 800;
    public double ListWidth { get; set; } = 310;
    public bool Maximized { get; set; }

    private static string SettingsPath => UserDataPaths.WindowSettings;

    public static WindowPreferences Load()
    {
        try
        {
            // Files of 16 KB or more are ignored and defaults are used. A JSON null also yields
            // defaults, and absent properties keep their initializers.
            if (File.Exists(SettingsPath) && new FileInfo(SettingsPath).Length < 16 * 1024)
            {
                return JsonSerializer.Deserialize<WindowPreferences>(File.ReadAllText(SettingsPath)) ?? new();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged preference file must not block launch.
        }
        return new();
    }

    public void Restore(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        var virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        // Size is clamped to the work area, but the upper bound never drops below the minimum, so
        // Math.Clamp cannot throw. For example, Width 3000 on a 1920-wide work area with MinWidth
        // 800 gives 1920.
        window.Width = double.IsFinite(Width)
            ? Math.Clamp(Width, window.MinWidth, Math.Max(window.MinWidth, workArea.Width))
            : 1140;
        window.Height = double.IsFinite(Height)
            ? Math.Clamp(Height, window.MinHeight, Math.Max(window.MinHeight, workArea.Height))
            : 800;

        // A saved position is used only if a 120 by 40 patch at that point lies fully within the
        // virtual screen, so a window placed on a removed monitor is recentered.
        if (double.IsFinite(Left) && double.IsFinite(Top) &&
            virtualScreen.Contains(new Rect(Left, Top, 120, 40)))
        {
            window.Left = Math.Clamp(Left, virtualScreen.Left, virtualScreen.Right - 120);
            window.Top = Math.Clamp(Top, virtualScreen.Top, virtualScreen.Bottom - 40);
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // ListWidth is only repaired here and is not applied to the window.
        if (!double.IsFinite(ListWidth))
        {
            ListWidth = 310;
        }
        if (Maximized)
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    public static void Save(Window window, double listWidth)
    {
        try
        {
            // When the window is maximized or minimized, RestoreBounds keeps the normal-state size
            // and position so they survive the next Restore.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            var settings = new WindowPreferences
            {
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                ListWidth = listWidth,
                Maximized = window.WindowState == WindowState.Maximized
            };
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writing a temporary file and then replacing the real one means a failed write leaves
            // the previous preferences in place.
            string temporary = SettingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
            File.Move(temporary, SettingsPath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Closing should not be blocked by preferences.
        }
    }
}

/*
 * Caps the list width at available width minus 328, clamped to 220–500; for example, 600 gives 272
 * and 1000 gives 500.
 */
namespace WindowsCompanion.App;

public static class PaneLayout
{
    public static double MaxListWidth(double availableWidth) =>
        Math.Clamp(availableWidth - 8 - 320, 220, 500);
}

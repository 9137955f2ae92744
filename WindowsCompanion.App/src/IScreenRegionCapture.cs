/*
 * Declares an asynchronous screen-region capture that returns a bitmap or null.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace WindowsCompanion.App;

public interface IScreenRegionCapture
{
    Task<BitmapSource?> CaptureAsync(
        Window captureWindow,
        Window? mainWindow,
        bool hideApp);
}

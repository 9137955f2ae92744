/*
 * Hides the calling window, optionally minimizes the main window, and captures the whole desktop.
 * The user then picks a region in FeedbackRegionWindow, and the method returns the frozen crop, or
 * null if the selection is cancelled.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace WindowsCompanion.App;

public sealed class ScreenRegionCapture:IScreenRegionCapture
{
    public async Task<BitmapSource?> CaptureAsync(Window captureWindow,Window? mainWindow,bool hideApp)
    {
        var originalState=mainWindow?.WindowState;
        ScreenPixels.SetVisible(captureWindow,false);
        try
        {
            if(hideApp&&mainWindow is not null) mainWindow.WindowState=WindowState.Minimized;
            // Gives the hidden and minimized windows time to leave the screen before the capture.
            await Task.Delay(350);
            var bounds=ScreenPixels.DesktopBounds();
            var screen=await Task.Run(()=>ScreenPixels.Capture(bounds));
            var selector=new FeedbackRegionWindow(screen,bounds);
            if(selector.ShowDialog()!=true||selector.Selection is not {} rectangle)return null;
            var cropped=new CroppedBitmap(screen,rectangle);cropped.Freeze();return cropped;
        }
        finally
        {
            // Runs on every exit, including cancel and exceptions, so the main window's state and
            // the capture window's visibility are restored.
            if(hideApp&&mainWindow is not null&&originalState.HasValue)mainWindow.WindowState=originalState.Value;
            ScreenPixels.SetVisible(captureWindow,true);
            captureWindow.Activate();
        }
    }
}

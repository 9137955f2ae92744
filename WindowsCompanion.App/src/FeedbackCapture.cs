/*
 * Captures a screen region chosen by the user and encodes it as a JPEG FeedbackImage within the
 * FeedbackLimits. A cancelled capture passes through as null.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WindowsCompanion.Core;

namespace WindowsCompanion.App;

public sealed class FeedbackCapture:IFeedbackCapture
{
    public async Task<FeedbackImage?> CaptureAsync(Window feedbackWindow,Window? mainWindow,bool hideApp)
    {
        var source=await new ScreenRegionCapture().CaptureAsync(feedbackWindow,mainWindow,hideApp);
        return source is null?null:Encode(source);
    }

    public static FeedbackImage Encode(BitmapSource source)
    {
        // The long cast keeps width times height from overflowing int before it is compared with
        // the pixel limit.
        if(source.PixelWidth>FeedbackLimits.ImageDimension||source.PixelHeight>FeedbackLimits.ImageDimension||(long)source.PixelWidth*source.PixelHeight>FeedbackLimits.ImagePixels)
            throw new InvalidOperationException(UiText.Get("FeedbackCaptureTooLarge"));
        // Tries qualities from highest to lowest and keeps the first encoding within ImageBytes.
        // If even quality 65 is too large, it throws the same error as for oversized dimensions.
        foreach(var quality in new[]{92,85,75,65})
        {
            var encoder=new JpegBitmapEncoder{QualityLevel=quality};
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream=new MemoryStream();
            encoder.Save(stream);
            if(stream.Length<=FeedbackLimits.ImageBytes)
                return new FeedbackImage(stream.ToArray(),source.PixelWidth,source.PixelHeight);
        }
        throw new InvalidOperationException(UiText.Get("FeedbackCaptureTooLarge"));
    }
}

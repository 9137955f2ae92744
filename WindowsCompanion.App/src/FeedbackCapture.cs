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
        // Images over 8192 pixels on a side, or over 24 million pixels, are rejected before any
        // encoding work.
        if(source.PixelWidth>8192||source.PixelHeight>8192||(long)source.PixelWidth*source.PixelHeight>24_000_000)
            throw new InvalidOperationException(UiText.Get("FeedbackCaptureTooLarge"));
        // JPEG quality steps down until the output fits 2 MiB (2,097,152 bytes). If even quality
        // 65 is too large, this throws.
        foreach(var quality in new[]{92,85,75,65})
        {
            var encoder=new JpegBitmapEncoder{QualityLevel=quality};
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream=new MemoryStream();
            encoder.Save(stream);
            if(stream.Length<=2_097_152)
                return new FeedbackImage(stream.ToArray(),source.PixelWidth,source.PixelHeight);
        }
        throw new InvalidOperationException(UiText.Get("FeedbackCaptureTooLarge"));
    }
}

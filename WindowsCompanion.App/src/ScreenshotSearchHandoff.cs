/*
 * Hands a screenshot to a browser search. The image goes onto the clipboard as both the standard
 * bitmap format and a PNG stream, question text is copied as plain text, and a fixed web address
 * is opened through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
namespace WindowsCompanion.App;
public sealed class ScreenshotSearchHandoff : IScreenshotSearchHandoff
{
public static Uri AiModeUri { get; } = new("https://www.google.com/ai");
public void CopyImage(BitmapSource image)
{
    // The finally disposes every MemoryStream in the data object, whether or not the clipboard
    // call threw; passing true asks the clipboard to keep the data after the app exits.
    var data = CreateImageData(image);
    try { Clipboard.SetDataObject(data, true); }
    finally
    {
        foreach (var format in data.GetFormats(false))
            if (data.GetData(format, false) is MemoryStream stream) stream.Dispose();
    }
}

public static DataObject CreateImageData(BitmapSource image)
{
    ArgumentNullException.ThrowIfNull(image);
    var png = new PngBitmapEncoder();
    png.Frames.Add(BitmapFrame.Create(image));
    var stream = new MemoryStream();
    png.Save(stream);
    // Rewinds after encoding so that a reader of the PNG format starts at the first byte.
    stream.Position = 0;
    var data = new DataObject();
    data.SetImage(image);
    data.SetData("PNG", stream, false);
    data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]), false);
    data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]), false);
    return data;
}

public void CopyQuestion(string question) => Clipboard.SetText(question);

/// <summary>
/// UseShellExecute lets the system open the address in the default browser instead of running it as
/// a program.
/// </summary>
public void OpenAiMode() => Process.Start(new ProcessStartInfo(AiModeUri.AbsoluteUri) { UseShellExecute = true });
}

namespace WindowsCompanion.Core;

/// <summary>
/// Immutable screenshot within the image limits of FeedbackLimits.
/// </summary>
public sealed class FeedbackImage
{
    private readonly byte[] _jpeg;

    public ReadOnlyMemory<byte> Jpeg => _jpeg;

    public int Width { get; }

    public int Height { get; }

    public FeedbackImage(byte[] jpeg, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        // Accepts 4 bytes up to FeedbackLimits.ImageBytes, and the data must start with bytes 255,
        // 216. The area cap is tighter than the side cap: 6000 x 4000 = 24,000,000 passes,
        // 8192 x 8192 = 67,108,864 fails.
        if (jpeg.Length < 4 || jpeg.Length > FeedbackLimits.ImageBytes || jpeg[0] != byte.MaxValue || jpeg[1] != 216
            || width < 1 || width > FeedbackLimits.ImageDimension || height < 1 || height > FeedbackLimits.ImageDimension
            || (long)width * height > FeedbackLimits.ImagePixels)
        {
            throw new ArgumentException("Invalid screenshot size or format.");
        }

        // Copy, so later writes to the caller's array cannot alter the stored image.
        _jpeg = (byte[])jpeg.Clone();
        Width = width;
        Height = height;
    }
}

namespace WindowsCompanion.Core;

/// <summary>
/// Immutable screenshot whose limits match FeedbackLimits but are written here as literals.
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
        var length = jpeg.Length;
        bool flag;
        // Accepts 4 bytes up to 2097152 (2 x 1024 x 1024), and the data must start with bytes 255,
        // 216.
        if (length >= 4 && length <= 2097152 && jpeg[0] == byte.MaxValue && jpeg[1] == 216)
        {
            bool flag2;
            if (width >= 1 && width <= 8192)
            {
                bool flag3;
                if (height >= 1 && height <= 8192)
                {
                    // The area cap is tighter than the side cap: 6000 x 4000 = 24,000,000 passes,
                    // 8192 x 8192 = 67,108,864 fails.
                    var num = (long)width;
                    var num2 = (long)height;
                    flag3 = num * num2 <= 24000000;
                }
                else
                {
                    flag3 = false;
                }

                flag2 = flag3;
            }
            else
            {
                flag2 = false;
            }

            flag = !flag2;
        }
        else
        {
            flag = true;
        }

        if (flag)
        {
            throw new ArgumentException("Invalid screenshot size or format.");
        }

        // Copy, so later writes to the caller's array cannot alter the stored image.
        _jpeg = (byte[])jpeg.Clone();
        Width = width;
        Height = height;
    }
}

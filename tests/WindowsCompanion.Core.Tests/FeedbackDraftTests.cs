/*
 * Tests FeedbackDraft and FeedbackImage: when the draft's submission id is renewed, how many
 * images a draft takes, that a submission keeps its own copy of the draft, and which JPEG data and
 * sizes an image accepts.
 */
namespace WindowsCompanion.Core.Tests;

public sealed class FeedbackDraftTests
{
    [Fact]
    public void DraftRenewsItsIdLimitsImagesAndSnapshotsTheSubmission()
    {
        var draft = new FeedbackDraft();
        // A new draft with nothing set can't produce a submission.
        Assert.Throws<InvalidOperationException>(() => draft.CreateSubmission(null, null, null, "1.0", "en-US"));

        var id = draft.SubmissionId;
        draft.SetReaction("helpful");
        // A real change renews the id.
        Assert.NotEqual(id, draft.SubmissionId);
        // Setting the same values is no change and keeps the id.
        id = draft.SubmissionId;
        draft.SetReaction("helpful");
        draft.SetMessage("");
        Assert.Equal(id, draft.SubmissionId);
        draft.SetMessage("The button is missing.");
        Assert.NotEqual(id, draft.SubmissionId);

        var image = new FeedbackImage([0xFF, 0xD8, 0xFF, 0xD9], 4, 3);
        draft.Add(image);
        draft.Add(image);
        draft.Add(image);
        // The fourth image throws, so a draft holds three.
        Assert.Throws<InvalidOperationException>(() => draft.Add(image));

        var submission = draft.CreateSubmission("take-a-screenshot", "Take a screenshot", "en", "1.0", "en-US");
        Assert.Equal(draft.SubmissionId, submission.Metadata.SubmissionId);
        draft.Remove(0);
        // Removing renews the draft's id, yet the earlier submission keeps its id and all three
        // images.
        Assert.NotEqual(submission.Metadata.SubmissionId, draft.SubmissionId);
        Assert.Equal(3, submission.Images.Count);
    }

    /// <summary>
    /// The first row is valid; each other row changes one value and must be refused: three bytes,
    /// too many bytes, zero width, too tall, or 8192 by 8192.
    /// </summary>
    [Theory]
    [InlineData(4, 6000, 4000, true)]
    [InlineData(3, 1, 1, false)]
    [InlineData(FeedbackLimits.ImageBytes + 1, 1, 1, false)]
    [InlineData(4, 0, 1, false)]
    [InlineData(4, 1, FeedbackLimits.ImageDimension + 1, false)]
    [InlineData(4, 8192, 8192, false)]
    public void ImageTakesOnlyJpegDataWithinTheLimits(int length, int width, int height, bool valid)
    {
        var jpeg = new byte[length];
        jpeg[0] = 0xFF;
        jpeg[1] = 0xD8;
        var exception = Record.Exception(() => new FeedbackImage(jpeg, width, height));
        Assert.True(valid ? exception is null : exception is ArgumentException);
        // Data not starting with 0xFF, 0xD8 is refused whatever its size.
        Assert.Throws<ArgumentException>(() => new FeedbackImage([0xFF, 0xD9, 0xFF, 0xD9], 1, 1));
    }
}

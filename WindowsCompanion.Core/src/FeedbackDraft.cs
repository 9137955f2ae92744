/*
 * Mutable feedback being composed: a reaction, a message and up to FeedbackLimits.Images
 * screenshots. Every edit that changes state passes through Changed, which draws a new GUID
 * submission id. Repeated CreateSubmission calls on an unchanged draft therefore carry the same
 * id. CreateSubmission snapshots the state into an immutable FeedbackSubmission.
 */
namespace WindowsCompanion.Core;

public sealed class FeedbackDraft
{
    private readonly List<FeedbackImage> _images = [];

    public string SubmissionId { get; private set; } = NewId();

    public string Reaction { get; private set; } = "";

    public string Message { get; private set; } = "";

    public IReadOnlyList<FeedbackImage> Images => _images.AsReadOnly();

    public bool HasContent
    {
        get
        {
            // Any one of the three being non-empty is enough; with no reaction or message, one
            // attached image still makes this true.
            if (Reaction.Length == 0 && Message.Length == 0)
            {
                return _images.Count != 0;
            }

            return true;
        }
    }

    public bool CanSend => FeedbackLimits.IsReaction(Reaction);

    public void SetReaction(string value)
    {
        if (!FeedbackLimits.IsReaction(value))
        {
            throw new ArgumentException("Invalid reaction.");
        }

        // Setting the same value again skips Changed, so the submission id stays the same.
        if (Reaction != value)
        {
            Reaction = value;
            Changed();
        }
    }

    public void SetMessage(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > FeedbackLimits.MessageLength)
        {
            throw new ArgumentException("Message is too long.");
        }

        if (Message != value)
        {
            Message = value;
            Changed();
        }
    }

    public void Add(FeedbackImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (_images.Count >= FeedbackLimits.Images)
        {
            throw new InvalidOperationException("Attachment limit reached.");
        }

        _images.Add(image);
        Changed();
    }

    public void Replace(int index, FeedbackImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from List.
        _images[index] = image;
        Changed();
    }

    public void Remove(int index)
    {
        _images.RemoveAt(index);
        Changed();
    }

    public void Clear()
    {
        _images.Clear();
        Reaction = "";
        Message = "";
        // Runs even when the draft was already empty, so the id is always renewed.
        Changed();
    }

    public FeedbackSubmission CreateSubmission(string? articleId, string? articleTitle, string? articleLocale, string appVersion, string uiLanguage)
    {
        if (!CanSend)
        {
            throw new InvalidOperationException("Choose a reaction first.");
        }

        // ToArray copies the list, so later draft edits leave the returned submission untouched.
        return new FeedbackSubmission(new FeedbackMetadata(1, SubmissionId, Reaction, Message, articleId, articleTitle, articleLocale, appVersion, uiLanguage), _images.ToArray());
    }

    private void Changed()
    {
        SubmissionId = NewId();
    }

    private static string NewId()
    {
        return Guid.NewGuid().ToString("D");
    }
}

/*
 * Each test starts the feedback server from Program.Create on a loopback port with its own
 * temporary store, points FeedbackSender at it through the environment variable, then checks the
 * result code and what was stored. The order matters: the server starts first to learn its
 * address, the variable is set, and only then is the sender built; disposal undoes each step.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace WindowsCompanion.Core.Tests;

/// <summary>
/// Sends through FeedbackSender to the stand-in server, started in-process for each test.
/// </summary>
public sealed class FeedbackSenderTests : IAsyncLifetime
{
    /// <summary>
    /// A random name per test instance, so stores never mix; the server creates it only when it
    /// saves a submission.
    /// </summary>
    private readonly string _store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private WebApplication _server = null!;

    private FeedbackSender _sender = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; Urls holds the real address once started.
        _server = Program.Create(["--urls", "http://127.0.0.1:0", "--FeedbackStore", _store, "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        // Joins the server's real base address with the feedback path.
        var endpoint = new Uri(new Uri(_server.Urls.Single()), FeedbackLimits.Endpoint.AbsolutePath);
        // The sender reads the variable in its constructor, so it must be set first.
        Environment.SetEnvironmentVariable(FeedbackSender.EnvironmentVariable, endpoint.ToString());
        _sender = new FeedbackSender();
    }

    public async Task DisposeAsync()
    {
        _sender.Dispose();
        // Cleared so senders built later use the default endpoint.
        Environment.SetEnvironmentVariable(FeedbackSender.EnvironmentVariable, null);
        await _server.DisposeAsync();
        // The store exists only if a submission was saved.
        if (Directory.Exists(_store))
        {
            Directory.Delete(_store, true);
        }
    }

    [Fact]
    public async Task SubmissionIsStoredWhole()
    {
        var submission = Submission();

        var result = await _sender.SendAsync(submission, CancellationToken.None);

        Assert.Equal(new FeedbackSendResult(true), result);
        // The server names each submission's folder itself, so Single finds it without knowing the
        // name.
        var folder = Assert.Single(Directory.GetDirectories(_store));
        var stored = JsonSerializer.Deserialize<FeedbackMetadata>(File.ReadAllText(Path.Combine(folder, "metadata.json")));
        Assert.Equal(submission.Metadata, stored);
        // Images are stored as 1.jpg, 2.jpg in the order they were sent.
        Assert.Equal(submission.Images[0].Jpeg.ToArray(), File.ReadAllBytes(Path.Combine(folder, "1.jpg")));
        Assert.Equal(submission.Images[1].Jpeg.ToArray(), File.ReadAllBytes(Path.Combine(folder, "2.jpg")));
    }

    [Fact]
    public async Task RefusedSubmissionIsServerError()
    {
        // FeedbackDraft always writes version 1, so the refused version is set by hand.
        var submission = Submission();
        submission = submission with { Metadata = submission.Metadata with { SchemaVersion = 2 } };

        var result = await _sender.SendAsync(submission, CancellationToken.None);

        Assert.Equal(new FeedbackSendResult(false, "server"), result);
        // A refused submission leaves no store directory at all.
        Assert.False(Directory.Exists(_store));
    }

    [Fact]
    public async Task SendsPastTheLimitAreRateLimited()
    {
        // Each test has its own server, so its count starts at zero: ten sends within the minute
        // succeed and the eleventh gets 429, which the sender maps to "rate-limit".
        for (var index = 0; index < Program.RequestsPerMinute; index++)
        {
            Assert.True((await _sender.SendAsync(Submission(), CancellationToken.None)).Success);
        }

        var result = await _sender.SendAsync(Submission(), CancellationToken.None);

        Assert.Equal(new FeedbackSendResult(false, "rate-limit"), result);
    }

    [Fact]
    public async Task CancelledSendIsCancelled()
    {
        // The token is cancelled before the send, so the post throws OperationCanceledException
        // with that token set and the sender reports "cancelled".
        var result = await _sender.SendAsync(Submission(), new CancellationToken(true));

        Assert.Equal(new FeedbackSendResult(false, "cancelled"), result);
    }

    private static FeedbackSubmission Submission()
    {
        var draft = new FeedbackDraft();
        draft.SetReaction("not-working");
        draft.SetMessage("The steps stop at the second screen.");
        // The smallest images that start with 0xFF, 0xD8, which both FeedbackImage and the server
        // require.
        draft.Add(new FeedbackImage([0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 0xFF, 0xD9], 2, 1));
        draft.Add(new FeedbackImage([0xFF, 0xD8, 0xFF, 0xE0, 3, 4, 5, 0xFF, 0xD9], 1, 2));
        return draft.CreateSubmission("article-1", "Article", "en-US", "1.0.0.0", "en-US");
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WindowsCompanion.Core;

/// <summary>
/// Posts a submission as one multipart form; failures come back as result codes, not exceptions.
/// </summary>
public sealed class FeedbackSender : IFeedbackSender, IDisposable
{
    public const string EnvironmentVariable = "WINDOWS_COMPANION_FEEDBACK_ENDPOINT";

    private readonly HttpClient _client = new();

    private readonly Uri _endpoint;

    public FeedbackSender()
    {
        // Lets local runs and tests point at the stand-in server; a value that is not an absolute
        // URI is ignored rather than breaking every send.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(EnvironmentVariable), UriKind.Absolute, out var endpoint))
        {
            endpoint = FeedbackLimits.Endpoint;
        }

        _endpoint = endpoint;
    }

    public async Task<FeedbackSendResult> SendAsync(FeedbackSubmission submission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(submission);
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(JsonSerializer.Serialize(submission.Metadata), Encoding.UTF8, "application/json"), "metadata");
        for (var index = 0; index < submission.Images.Count; index++)
        {
            var image = new ReadOnlyMemoryContent(submission.Images[index].Jpeg);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(image, "images", $"{index + 1}.jpg");
        }

        try
        {
            using var response = await _client.PostAsync(_endpoint, content, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new FeedbackSendResult(true);
            }

            return new FeedbackSendResult(false, response.StatusCode == HttpStatusCode.TooManyRequests ? "rate-limit" : "server");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new FeedbackSendResult(false, "cancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // HttpClient's own timeout also ends in a cancellation, but not of the caller's token.
            return new FeedbackSendResult(false, "network");
        }
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}

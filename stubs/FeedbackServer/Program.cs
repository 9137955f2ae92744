// Stand-in for the feedback server, for local runs and tests; not the real service.
using System.Text.Json;
using WindowsCompanion.Core;

Program.Create(args).Run();

public partial class Program
{
    public const int RequestsPerMinute = 10;

    /// <summary>
    /// Builds the stand-in from command-line args; tests call this to run it in-process.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Loopback unless --urls says otherwise, so a plain run is not reachable from other hosts.
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var app = builder.Build();
        var store = app.Configuration["FeedbackStore"] ?? "feedback-store";
        var gate = new object();
        var windowStart = DateTime.UtcNow;
        var count = 0;
        app.MapPost(FeedbackLimits.Endpoint.AbsolutePath, async (HttpRequest request) =>
        {
            lock (gate)
            {
                if (DateTime.UtcNow - windowStart >= TimeSpan.FromMinutes(1))
                {
                    windowStart = DateTime.UtcNow;
                    count = 0;
                }

                if (++count > RequestsPerMinute)
                {
                    return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                }
            }

            if (!request.HasFormContentType)
            {
                return Results.BadRequest();
            }

            IFormCollection form;
            FeedbackMetadata? metadata;
            try
            {
                form = await request.ReadFormAsync();
                metadata = JsonSerializer.Deserialize<FeedbackMetadata>(form["metadata"].ToString());
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
            {
                return Results.BadRequest();
            }

            // Deserializing does not enforce the record's non-null strings, hence the null checks.
            if (metadata is not { SchemaVersion: 1 } || !FeedbackLimits.IsReaction(metadata.Reaction) || metadata.Message is not { Length: <= FeedbackLimits.MessageLength } || form.Files.Count > FeedbackLimits.Images)
            {
                return Results.BadRequest();
            }

            var images = new List<byte[]>();
            foreach (var file in form.Files)
            {
                if (file.Length > FeedbackLimits.ImageBytes)
                {
                    return Results.BadRequest();
                }

                var bytes = new byte[file.Length];
                await using (var stream = file.OpenReadStream())
                {
                    await stream.ReadExactlyAsync(bytes);
                }

                if (bytes is not [0xFF, 0xD8, ..])
                {
                    return Results.BadRequest();
                }

                images.Add(bytes);
            }

            // A folder name of our own, since the submission id is whatever the client sent.
            var folder = Path.Combine(store, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, "metadata.json"), form["metadata"].ToString());
            for (var index = 0; index < images.Count; index++)
            {
                await File.WriteAllBytesAsync(Path.Combine(folder, $"{index + 1}.jpg"), images[index]);
            }

            return Results.Ok();
        });
        return app;
    }
}

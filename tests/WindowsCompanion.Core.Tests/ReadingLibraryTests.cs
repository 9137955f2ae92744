namespace WindowsCompanion.Core.Tests;

public sealed class ReadingLibraryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string FilePath => Path.Combine(_folder, "reading-library.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void HistoryAndBookmarksSurviveANewInstance()
    {
        var library = new ReadingLibrary(FilePath);
        Assert.True(library.RecordVisit("take-a-screenshot").Success);
        library.RecordVisit("find-downloads");
        library.RecordVisit("take-a-screenshot");
        library.SetBookmark("find-downloads", true);
        library.SetBookmark("change-text-size", true);
        library.SetBookmark("change-text-size", false);

        var snapshot = new ReadingLibrary(FilePath).Load().Snapshot;
        Assert.Equal(["take-a-screenshot", "find-downloads"], snapshot.History.Select(entry => entry.ArticleId));
        Assert.Equal(["find-downloads"], snapshot.Bookmarks.Select(entry => entry.ArticleId));

        Assert.True(new ReadingLibrary(FilePath).ClearHistory().Success);
        snapshot = new ReadingLibrary(FilePath).Load().Snapshot;
        Assert.Empty(snapshot.History);
        Assert.Single(snapshot.Bookmarks);
    }

    [Fact]
    public void InvalidIdNewerVersionAndDamagedFileFailAndWriteNothing()
    {
        Assert.Equal(ReadingError.InvalidArticle, new ReadingLibrary(FilePath).RecordVisit("Not An Id").Error);
        Assert.False(File.Exists(FilePath));

        const string newer = "{\"schemaVersion\":2,\"history\":[]}";
        File.WriteAllText(FilePath, newer);
        Assert.Equal(ReadingError.NewerDataVersion, new ReadingLibrary(FilePath).RecordVisit("find-downloads").Error);
        Assert.Equal(newer, File.ReadAllText(FilePath));

        const string damaged = "{\"schemaVersion\":1,\"history\":[";
        File.WriteAllText(FilePath, damaged);
        var result = new ReadingLibrary(FilePath).SetBookmark("find-downloads", true);
        Assert.False(result.Success);
        Assert.Empty(result.Snapshot.Bookmarks);
        Assert.Equal(damaged, File.ReadAllText(FilePath));
    }
}

/*
 * Keeps a reader's history and bookmarks as lists of article ids with timestamps. When a file path
 * is given, they are also stored in a JSON file that several processes can share. Every public
 * operation goes through Execute. Execute takes an in-process lock and, when there is a file, a
 * named mutex derived from the path. It then rereads the file, applies a change function to the
 * snapshot, and saves only when that function returns a new instance. Read rejects any file that
 * does not match the expected shape. Failures come back as a ReadingResult carrying the last known
 * snapshot rather than as exceptions.
 */
using System.Collections.Frozen;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace WindowsCompanion.Core;
public sealed record ReadingEntry(string ArticleId, DateTimeOffset At);
public sealed record ReadingSnapshot(IReadOnlyList<ReadingEntry> History, IReadOnlyList<ReadingEntry> Bookmarks);
public sealed record ReadingResult(bool Success, ReadingSnapshot Snapshot, ReadingError? Error);
public sealed class ReadingLibrary {
 public const int HistoryLimit = 200;
 private const int MaximumFileBytes = 4 * 1024 * 1024;
 /// <summary>
 /// Accepts runs of lowercase ASCII letters and digits joined by single hyphens. For example,
 /// "my-article-2" matches, but "-a", "a--b" and "A" do not. The non-backtracking engine keeps
 /// matching time linear in the input length.
 /// </summary>
 private static readonly Regex ArticleIdPattern = new("\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
 private readonly string? filePath, mutexName;
 private readonly ReadingError? initializationError;
 private readonly object gate = new();
 /// <summary>
 /// Without a file path the library lives only in memory and starts from two empty lists.
 /// </summary>
 private ReadingSnapshot snapshot = Freeze([], []);
 public ReadingLibrary(string? filePath = null) {
  if(filePath is null) return;
  try {
   if(string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Empty path.");
   this.filePath = Path.GetFullPath(filePath);
   // On Windows the path is upper-cased before hashing, so paths that differ only in case share
   // one mutex. Hashing gives a fixed-length name whatever the path length.
   var keySource = OperatingSystem.IsWindows() ? this.filePath.ToUpperInvariant() : this.filePath;
   var prefix = OperatingSystem.IsWindows() ? @"Local\" : "";
   mutexName = prefix + "WindowsCompanion.ReadingLibrary." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keySource)));
  } catch(Exception ex) when(IsStorageError(ex)) { initializationError = ReadingError.StorageUnavailable; }
 }
 public ReadingResult Load() => Execute();
 public ReadingResult RecordVisit(string articleId) => Execute(current => {
  var at = DateTimeOffset.UtcNow;
  // Keeps history timestamps strictly decreasing from the front. If the clock has not moved past
  // the newest entry at time T, the new entry gets T plus one tick.
  if(current.History.Count > 0 && at <= current.History[0].At) at = current.History[0].At.AddTicks(1);
  // A revisited id moves to the front instead of appearing twice. Take then drops the oldest
  // entries beyond 200.
  return Freeze(new[] { new ReadingEntry(articleId, at) }.Concat(current.History.Where(entry => entry.ArticleId != articleId)).Take(HistoryLimit), current.Bookmarks);
 }, articleId, true);
 public ReadingResult SetBookmark(string articleId, bool bookmarked) => Execute(current => {
  // Returning the same instance tells Execute nothing changed, so no save happens. Adding an
  // existing bookmark or removing an absent one does nothing.
  if(current.Bookmarks.Any(entry => entry.ArticleId == articleId) == bookmarked) return current;
  var at = DateTimeOffset.UtcNow;
  if(bookmarked && current.Bookmarks.Count > 0 && at <= current.Bookmarks[0].At) at = current.Bookmarks[0].At.AddTicks(1);
  return Freeze(current.History, bookmarked ? new[] { new ReadingEntry(articleId, at) }.Concat(current.Bookmarks) : current.Bookmarks.Where(entry => entry.ArticleId != articleId));
 }, articleId, true);
 public ReadingResult ClearHistory() => Execute(current => current.History.Count == 0 ? current : Freeze([], current.Bookmarks));
 private ReadingResult Execute(Func<ReadingSnapshot, ReadingSnapshot>? change = null, string? articleId = null, bool validateId = false) {
  lock(gate) {
   if(initializationError is { } error) return Failure(error);
   if(validateId && !IsValidId(articleId)) return Failure(ReadingError.InvalidArticle);
   Mutex? mutex = null; var owned = false; var wrote = false;
   try {
    if(filePath is not null) {
     mutex = new Mutex(false, mutexName!);
     // Waits at most two seconds, and otherwise reports Busy. A mutex abandoned by another holder
     // is still acquired, so it counts as owned.
     try { owned = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
     catch(AbandonedMutexException) { owned = true; }
     if(!owned) return Failure(ReadingError.Busy);
     // The file is reread on every call, so changes saved by other processes are seen before the
     // change is applied.
     snapshot = Read();
    }
    if(change is null) return new(true, snapshot, null);
    var next = change(snapshot);
    if(ReferenceEquals(next, snapshot)) return new(true, snapshot, null);
    // Set before saving, so a storage failure from here on is reported as SaveFailed.
    wrote = true;
    if(filePath is not null) Save(next);
    // The cached snapshot advances only after Save returns. If the save fails, the cache keeps
    // what was just read from the file.
    snapshot = next;
    return new(true, snapshot, null);
   } catch(FutureVersionException) { return Failure(ReadingError.NewerDataVersion); }
   catch(Exception ex) when(IsStorageError(ex)) { return Failure(wrote ? ReadingError.SaveFailed : ReadingError.StorageUnavailable); }
   finally { if(owned) mutex!.ReleaseMutex(); mutex?.Dispose(); }
  }
 }
 private ReadingResult Failure(ReadingError error) => new(false, snapshot, error);
 private static bool IsValidId(string? id) => id is { Length: > 0 and <= 128 } && ArticleIdPattern.IsMatch(id);
 /// <summary>
 /// Only these exception types become storage errors; any other exception propagates to the caller.
 /// </summary>
 private static bool IsStorageError(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException or SecurityException;
 private ReadingSnapshot Read() {
  FileStream stream;
  try { stream = new(filePath!, FileMode.Open, FileAccess.Read, FileShare.Read); }
  catch(FileNotFoundException) { return Freeze([], []); }
  catch(DirectoryNotFoundException) { return Freeze([], []); }
  using(stream) {
   if(stream.Length > MaximumFileBytes) throw new InvalidDataException("Reading data is too large.");
   // The buffer is one byte longer than the reported length, so a file that changed size since the
   // check is caught. With a length of 100, reading exactly 100 bytes passes; reading 101 (the
   // file grew) or fewer (it shrank) throws.
   var buffer = new byte[checked((int)stream.Length + 1)];
   var count = stream.ReadAtLeast(buffer, buffer.Length, false);
   if(count != buffer.Length - 1) throw new InvalidDataException("Reading data changed while loading.");
   using var document = JsonDocument.Parse(buffer.AsMemory(0, count), new JsonDocumentOptions { MaxDepth = 8 });
   var root = document.RootElement;
   if(root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schemaVersion", out var versionEl) || versionEl.ValueKind != JsonValueKind.Number || !versionEl.TryGetInt32(out var version)) throw new InvalidDataException("Missing schema version.");
   // FutureVersionException derives from IOException, so Execute catches it before the general
   // storage handler and reports NewerDataVersion.
   if(version > 1) throw new FutureVersionException();
   if(version != 1) throw new InvalidDataException("Unsupported schema version.");
   RequireProperties(root, "schemaVersion", "history", "bookmarks");
   var history = ReadEntries(root.GetProperty("history"));
   // Only history is capped; bookmarks have no limit.
   if(history.Length > HistoryLimit) throw new InvalidDataException("Too many history entries.");
   // Entries are sorted newest first, because RecordVisit and SetBookmark compare against element
   // 0 as the newest.
   return Freeze(history.OrderByDescending(entry => entry.At), ReadEntries(root.GetProperty("bookmarks")).OrderByDescending(entry => entry.At));
  }
 }
 private static ReadingEntry[] ReadEntries(JsonElement array) {
  if(array.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Expected entries.");
  var entries = new List<ReadingEntry>(); var ids = new HashSet<string>(StringComparer.Ordinal);
  foreach(var element in array.EnumerateArray()) {
   RequireProperties(element, "articleId", "at");
   var idElement = element.GetProperty("articleId"); var atElement = element.GetProperty("at");
   // Both fields must be strings, the id must pass the id pattern, and the date must parse and
   // must not be DateTimeOffset.MinValue.
   if(idElement.ValueKind != JsonValueKind.String || !IsValidId(idElement.GetString()) || atElement.ValueKind != JsonValueKind.String || !atElement.TryGetDateTimeOffset(out var at) || at == DateTimeOffset.MinValue) throw new InvalidDataException("Invalid entry.");
   var id = idElement.GetString()!; if(!ids.Add(id)) throw new InvalidDataException("Duplicate entry.");
   entries.Add(new(id, at));
  }
  return entries.ToArray();
 }
 private static void RequireProperties(JsonElement value, params string[] names) {
  if(value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected object.");
  var found = new HashSet<string>(StringComparer.Ordinal);
  // Rejects names outside the list and repeated names. Together with the count check below, the
  // object must contain exactly the listed properties.
  foreach(var property in value.EnumerateObject()) if(!names.Contains(property.Name, StringComparer.Ordinal) || !found.Add(property.Name)) throw new InvalidDataException("Unknown or duplicate property.");
  if(found.Count != names.Length) throw new InvalidDataException("Missing property.");
 }
 private void Save(ReadingSnapshot next) {
  var json = JsonSerializer.SerializeToUtf8Bytes(new {
   schemaVersion = 1,
   history = next.History.Select(entry => new { articleId = entry.ArticleId, at = entry.At }),
   bookmarks = next.Bookmarks.Select(entry => new { articleId = entry.ArticleId, at = entry.At })
  },
  new JsonSerializerOptions { WriteIndented = true });
  if(json.Length > MaximumFileBytes) throw new InvalidDataException("Reading data is too large.");
  var directory = Path.GetDirectoryName(filePath!)!; Directory.CreateDirectory(directory);
  // The temporary file sits in the target's directory, and its GUID name keeps concurrent writers
  // from colliding before the move replaces the target.
  var temp = Path.Combine(directory, ".reading-" + Guid.NewGuid().ToString("N") + ".tmp");
  try {
   using(var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(json); output.Flush(true); }
   File.Move(temp, filePath!, true);
  } finally { try { File.Delete(temp); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { } }
 }
 private sealed class FutureVersionException : IOException { }
 /// <summary>
 /// Copies the entries into arrays wrapped as read-only, so later changes to the source sequences
 /// do not reach the snapshot.
 /// </summary>
 private static ReadingSnapshot Freeze(IEnumerable<ReadingEntry> history, IEnumerable<ReadingEntry> bookmarks) => new(Array.AsReadOnly(history.ToArray()), Array.AsReadOnly(bookmarks.ToArray()));
}

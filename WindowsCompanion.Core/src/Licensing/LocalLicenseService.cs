/*
 * Keeps a per-product trial or license record in a small JSON file and turns it into a
 * LicenseSnapshot. The constructor validates its inputs and derives the file path plus a mutex
 * name from a SHA-256 hash of that path. Path failures are stored as a fixed code instead of being
 * thrown. Read accepts only a strictly shaped file and re-verifies any stored key through
 * SignedLicenseKey. Status compares the record with the supplied clock time, and Save writes a
 * temporary file and swaps it into place so the state file is never half written.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WindowsCompanion.Core.Licensing;

public sealed partial class LocalLicenseService
{
    public const string StateFileName = "license.json";
    private const int MaximumFileBytes = 16 * 1024;
    /// <summary>
    /// If the clock is behind the last seen time by more than this, Status reports ClockMovedBack
    /// instead of trial or expired.
    /// </summary>
    private static readonly TimeSpan ClockCorrectionTolerance = TimeSpan.FromMinutes(5);

    private readonly string productId, publicKeyPem;
    private readonly int trialDays;
    private readonly string directoryPath, filePath, mutexName;
    /// <summary>
    /// Holds "StorageUnavailable" when path setup failed; directoryPath, filePath and mutexName
    /// then stay null.
    /// </summary>
    private string? storageFailure;
    private readonly object gate = new();

    public LocalLicenseService(string directoryPath, string productId, string publicKeyPem,
        int trialDays = 30)
    {
        // The ID is written to and compared against the file, so it must be 1 to 128 ASCII
        // letters, digits or hyphens.
        if (string.IsNullOrWhiteSpace(productId) || productId.Length > 128 ||
            productId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new ArgumentException("Invalid product ID.", nameof(productId));
        // Matches the 1 to 3650 day span that Read accepts for a stored trial.
        if (trialDays is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(trialDays));
        this.productId = productId;
        // A null key becomes empty, which makes SignedLicenseKey.TryVerify fail with
        // InvalidPublicKey instead of throwing.
        this.publicKeyPem = publicKeyPem ?? "";
        this.trialDays = trialDays;
        try
        {
            // The ArgumentException thrown here for a blank path is caught below as a storage
            // error, so callers get no exception.
            ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
            // Trimming the trailing separator makes "dir" and "dir\" give the same file path and
            // mutex name.
            this.directoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
            filePath = Path.Combine(this.directoryPath, StateFileName);
            // Windows paths are case-insensitive, so upper-casing makes differently cased
            // spellings of one path hash to one mutex name.
            var canonical = OperatingSystem.IsWindows() ? filePath.ToUpperInvariant() : filePath;
            mutexName = (OperatingSystem.IsWindows() ? @"Global\" : "") +
                "WindowsCompanion.Licensing." + Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(canonical)));
        }
        catch (Exception ex) when (IsStorageError(ex))
        {
            // Constructor exceptions often reveal caller input; record only a fixed code.
            storageFailure = "StorageUnavailable";
        }
    }

    public LicenseSnapshot GetStatus(DateTimeOffset now) => Execute(now, null, false);
    public LicenseSnapshot Activate(string licenseKey, DateTimeOffset now) => Execute(now, licenseKey, true);

    /// <summary>
    /// A held key wins; otherwise the later of now and LastSeenAt decides. For example, with
    /// TrialEndsAt 10:00 and LastSeenAt 10:02, a clock at 9:59 is only 3 minutes behind, so the
    /// result is Expired, not Trial.
    /// </summary>
    private LicenseSnapshot Status(State state, DateTimeOffset now) =>
        state.LicenseKey != null ? new(AccessState.Full, null, null)
        : now < state.LastSeenAt && state.LastSeenAt - now > ClockCorrectionTolerance ?
            new(AccessState.Error, state.TrialEndsAt, "ClockMovedBack")
        : new((now > state.LastSeenAt ? now : state.LastSeenAt) < state.TrialEndsAt
            ? AccessState.Trial : AccessState.Expired, state.TrialEndsAt, null);

    /// <summary>
    /// Returns null only when the file or its directory is absent; any other problem throws.
    /// </summary>
    private State? Read()
    {
        FileStream stream;
        try
        {
            stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            // Empty files and files over 16 KiB are rejected before any bytes are read.
            if (stream.Length is <= 0 or > MaximumFileBytes)
                throw new InvalidDataException("Invalid state length.");
            // The buffer is one byte larger than the length, so a file that grew since Length was
            // taken fills that extra byte. Reading 101 bytes from a 100-byte file, or reading
            // fewer than 100, fails the check.
            var bytes = new byte[checked((int)stream.Length + 1)];
            var read = stream.ReadAtLeast(bytes, bytes.Length, false);
            if (read != bytes.Length - 1) throw new InvalidDataException("State changed while reading.");
            using var json = JsonDocument.Parse(bytes.AsMemory(0, read), new() { MaxDepth = 4 });
            var root = json.RootElement;
            // Requires exactly these six properties, each present once and with no extras.
            SignedLicenseKey.RequireProperties(root, "schemaVersion", "productId",
                "trialStartedAt", "trialEndsAt", "lastSeenAt", "licenseKey");
            // Requires schema 1, this product's ID, UTC times, a last-seen time not before the
            // start, and a trial of whole days between 1 and 3650. For example, 30 days gives 30 ×
            // TicksPerDay ticks, with remainder 0.
            if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1
                || root.GetProperty("productId").ValueKind != JsonValueKind.String
                || root.GetProperty("productId").GetString() != productId
                || !TryReadTime(root, "trialStartedAt", out var started)
                || !TryReadTime(root, "trialEndsAt", out var ends)
                || !TryReadTime(root, "lastSeenAt", out var seen)
                || seen < started || ends - started < TimeSpan.FromDays(1)
                || ends - started > TimeSpan.FromDays(3650)
                || (ends - started).Ticks % TimeSpan.TicksPerDay != 0)
                throw new InvalidDataException("Invalid trial data.");
            var key = root.GetProperty("licenseKey");
            string? licenseKey;
            switch (key.ValueKind)
            {
                case JsonValueKind.Null: licenseKey = null; break;
                // The stored key is re-checked against the current public key on every read; a key
                // that fails makes the whole file invalid instead of falling back to trial.
                case JsonValueKind.String: licenseKey = key.GetString();
                    if (licenseKey != null && !SignedLicenseKey.TryVerify(
                        licenseKey, productId, publicKeyPem, out _))
                        throw new InvalidDataException("Invalid stored key.");
                    break;
                default: throw new InvalidDataException("Invalid license data.");
            }
            return new State(schema, productId, started, ends, seen, licenseKey);
        }
    }

    /// <summary>
    /// GetProperty cannot miss here, because RequireProperties has already confirmed every name.
    /// </summary>
    private static bool TryReadTime(JsonElement root, string property,
        out DateTimeOffset time)
    {
        var element = root.GetProperty(property);
        time = default;
        // Requires a string with a zero offset and rejects the two extreme DateTimeOffset values.
        return element.ValueKind == JsonValueKind.String && element.TryGetDateTimeOffset(out time) &&
            time.Offset == TimeSpan.Zero &&
            time != DateTimeOffset.MinValue && time != DateTimeOffset.MaxValue;
    }

    private void Save(State state)
    {
        // The property names must match those Read requires. Times with a nonzero offset would be
        // written but then refused by Read.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = state.SchemaVersion, productId = state.ProductId,
            trialStartedAt = state.TrialStartedAt, trialEndsAt = state.TrialEndsAt,
            lastSeenAt = state.LastSeenAt, licenseKey = state.LicenseKey
        });
        Directory.CreateDirectory(directoryPath);
        var mode = FileMode.CreateNew;
        // A fresh GUID per save keeps concurrent or leftover temporary files from colliding, and
        // CreateNew fails instead of overwriting.
        var temp = Path.Combine(directoryPath, $".{StateFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var output = new FileStream(temp, mode, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flushing to disk before the swap ensures the replaced file holds the full
                // content.
                output.Flush(true);
            }
            // Replace needs an existing target, so a first save moves the temporary file into
            // place instead.
            if (File.Exists(filePath)) File.Replace(temp, filePath, null);
            else File.Move(temp, filePath);
        }
        finally
        {
            // A replace can fail after temp deletion; cleanup must not hide that primary error.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception cleanup) when (IsStorageError(cleanup)) { }
        }
    }

    /// <summary>
    /// ArgumentException and NotSupportedException are included so that malformed paths count as
    /// storage failures.
    /// </summary>
    private static bool IsStorageError(Exception ex) => ex is IOException or UnauthorizedAccessException
        or ArgumentException or NotSupportedException or System.Security.SecurityException;
    private sealed record State(int SchemaVersion, string ProductId, DateTimeOffset TrialStartedAt,
        DateTimeOffset TrialEndsAt, DateTimeOffset LastSeenAt, string? LicenseKey);
}

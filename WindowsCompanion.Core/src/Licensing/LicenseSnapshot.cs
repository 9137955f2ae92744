    namespace WindowsCompanion.Core.Licensing;
    /// <summary>
    /// Only Trial and Full allow use; ExpiresAt is not checked here.
    /// </summary>
    public sealed record LicenseSnapshot(AccessState State, DateTimeOffset? ExpiresAt, string? ErrorMessage = null) { public bool CanUse => State is AccessState.Trial or AccessState.Full; }

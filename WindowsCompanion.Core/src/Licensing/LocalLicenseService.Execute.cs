using System.Text.Json;

namespace WindowsCompanion.Core.Licensing;

public sealed partial class LocalLicenseService
{
    /// <summary>
    /// Reads, changes and saves the state under the named mutex. Every failure is an Error
    /// snapshot with a fixed code; no exception escapes.
    /// </summary>
    private LicenseSnapshot Execute(DateTimeOffset now, string? licenseKey, bool activate)
    {
        lock (gate)
        {
            if (storageFailure != null) return new(AccessState.Error, null, storageFailure);
            Mutex? mutex = null;
            var owned = false;
            try
            {
                // The mutex is held across read, change and save, so two processes cannot both
                // start a trial or overwrite each other's key.
                mutex = new Mutex(false, mutexName);
                try { owned = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return new(AccessState.Error, null, "StorageBusy");
                State? state;
                // A rejected file is left as it is and never replaced by a fresh trial.
                try { state = Read(); }
                catch (Exception ex) when (ex is InvalidDataException or JsonException
                    or InvalidOperationException) { return new(AccessState.Error, null, "InvalidState"); }
                var utcNow = now.ToUniversalTime();
                state ??= new State(1, productId, utcNow, utcNow.AddDays(trialDays), utcNow, null);
                // LastSeenAt only moves forward, so Status's ClockMovedBack rule holds across runs.
                if (utcNow > state.LastSeenAt) state = state with { LastSeenAt = utcNow };
                if (activate)
                {
                    // A refused key stores nothing and reports TryVerify's code.
                    if (!SignedLicenseKey.TryVerify(licenseKey!, productId, publicKeyPem, out var error))
                        return Status(state, now) with { ErrorMessage = error };
                    state = state with { LicenseKey = licenseKey!.Trim() };
                }
                Save(state);
                return Status(state, now);
            }
            catch (Exception ex) when (IsStorageError(ex))
            {
                return new(AccessState.Error, null, "StorageUnavailable");
            }
            finally
            {
                if (owned) mutex!.ReleaseMutex();
                mutex?.Dispose();
            }
        }
    }
}

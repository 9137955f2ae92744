using System.Windows;
using WindowsCompanion.Core.Licensing;

namespace WindowsCompanion.App;

/// <summary>
/// The Vector channel's licence: the offline trial and signed keys of LocalLicenseService.
/// </summary>
public sealed class VectorLicenseService : IAppLicenseService
{
    private LocalLicenseService? _service;

    public bool IsStore => false;

    public event EventHandler? Changed;

    /// <summary>
    /// Made on first use, so a release value that LocalLicenseService refuses fails the check
    /// instead of the start.
    /// </summary>
    private LocalLicenseService Service => _service ??= new(UserDataPaths.DirectoryPath,
        DistributionInfo.VectorProductId, DistributionInfo.VectorPublicKey, DistributionInfo.TrialDays);

    public Task<LicenseSnapshot> CheckAsync(Window? owner) => Task.Run(() => Service.GetStatus(DateTimeOffset.UtcNow));

    public async Task<LicenseSnapshot> ActivateAsync(string key)
    {
        var result = await Task.Run(() => Service.Activate(key, DateTimeOffset.UtcNow));
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>
    /// This channel sells outside the Store, so there is no Store page to open.
    /// </summary>
    public void OpenStore() => throw new NotSupportedException();

    public void Dispose() => Changed = null;
}

/*
 * Declares the app's licensing operations: checking or activating a license, opening the store,
 * and raising change notifications.
 */
using System.Windows;
using WindowsCompanion.Core.Licensing;

namespace WindowsCompanion.App;

public interface IAppLicenseService : IDisposable
{
    bool IsStore { get; }
    event EventHandler? Changed;
    Task<LicenseSnapshot> CheckAsync(Window? owner);
    Task<LicenseSnapshot> ActivateAsync(string key);
    void OpenStore();
}

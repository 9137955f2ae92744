/*
 * A window for entering a licence key, showing the licence state before and after activation. The
 * constructor shows the snapshot it is given and shows the Store button only when the service
 * reports IsStore. ActivateClick refuses an empty key without calling the service; otherwise it
 * awaits ActivateAsync and shows the returned state and any refusal code.
 */
using System.Windows;
using WindowsCompanion.Core.Licensing;

namespace WindowsCompanion.App;

public partial class LicenseWindow : Window
{
    private readonly IAppLicenseService _service;

    public LicenseWindow(IAppLicenseService service, LicenseSnapshot current)
    {
        _service = service;
        InitializeComponent();
        ((ThemePalette)Resources["Palette"]).Attach(Resources);
        StoreButton.Visibility = service.IsStore ? Visibility.Visible : Visibility.Collapsed;
        StateText.Text = MainWindow.LicenseText(current);
    }

    private async void ActivateClick(object sender, RoutedEventArgs e)
    {
        // Trimming makes a key of only spaces count as empty.
        var key = KeyInput.Text.Trim();
        if (key.Length == 0)
        {
            ResultText.Text = UiText.Get("LicenseKeyEmpty");
            return;
        }
        // Disabled while the activation runs, so a second click can't start a second one; the
        // finally block enables it again after success, refusal or exception.
        ActivateButton.IsEnabled = false;
        try
        {
            var result = await _service.ActivateAsync(key);
            StateText.Text = MainWindow.LicenseText(result);
            // A refused key keeps the current state and carries the refusal's code.
            ResultText.Text = result.ErrorMessage is { } code ? UiText.Format("LicenseError", code) : "";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // As LicenseCoordinator does for a failed check, the failure shows as a fixed code.
            ResultText.Text = UiText.Format("LicenseError", "StorageUnavailable");
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void StoreClick(object sender, RoutedEventArgs e) => _service.OpenStore();
}

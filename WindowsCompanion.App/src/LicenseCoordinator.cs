/*
 * Keeps MainWindow's license display in step with IAppLicenseService by re-checking on window
 * load, on each one-minute timer tick, on activation, on retry, after the manage dialog closes,
 * and when the service raises Changed. RefreshAsync drops overlapping calls, and every result goes
 * through Apply, which stamps the check time and pushes the snapshot to the window. Dispose runs
 * on window Closed: it stops the timer, unhooks every handler and disposes the service.
 */
using System.Windows;
using System.Windows.Threading;
using WindowsCompanion.Core.Licensing;

namespace WindowsCompanion.App;

public sealed class LicenseCoordinator : IDisposable
{
    private readonly MainWindow _window;
    private readonly IAppLicenseService _service;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _checking;
    private bool _disposed;
    private bool _dialogOpen;
    private DateTimeOffset _checkedAt;

    /// <summary>
    /// A placeholder error snapshot marked "Checking" is shown until the first check completes.
    /// </summary>
    public LicenseSnapshot Current { get; private set; } = new(AccessState.Error, null, "Checking");

    public LicenseCoordinator(MainWindow window, IAppLicenseService service)
    {
        _window = window;
        _service = service;
        window.ApplyLicense(Current);
        window.ManageLicenseRequested += ManageLicense;
        window.RetryLicenseRequested += RetryLicense;
        window.Loaded += Loaded;
        window.Activated += Activated;
        window.Closed += Closed;
        _timer.Tick += TimerTick;
        _service.Changed += ServiceChanged;
    }

    public async Task RefreshAsync()
    {
        // A call made while a check is in flight is ignored rather than queued.
        if (_disposed || _checking)
        {
            return;
        }
        _checking = true;
        try
        {
            var snapshot = await _service.CheckAsync(_window);
            // Rechecked after the await because the window may have closed during the check.
            if (!_disposed)
            {
                Apply(snapshot);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed)
            {
                // A failed check becomes an error snapshot whose reason key depends on IsStore.
                Apply(new LicenseSnapshot(AccessState.Error, null, _service.IsStore ? "StoreUnavailable" : "StorageUnavailable"));
            }
        }
        finally
        {
            _checking = false;
        }
    }

    private void Apply(LicenseSnapshot snapshot)
    {
        Current = snapshot;
        _checkedAt = DateTimeOffset.UtcNow;
        _window.ApplyLicense(snapshot);
    }

    private async void Loaded(object sender, RoutedEventArgs e)
    {
        // The timer starts only once the window has loaded.
        _timer.Start();
        await RefreshAsync();
    }

    private async void Activated(object? sender, EventArgs e)
    {
        // _checkedAt starts at its default minimum value, so the first activation always checks;
        // after that, activations within 15 seconds of the last check are skipped.
        if (DateTimeOffset.UtcNow - _checkedAt >= TimeSpan.FromSeconds(15))
        {
            await RefreshAsync();
        }
    }

    private async void RetryLicense(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private async void TimerTick(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private void ServiceChanged(object? sender, EventArgs e)
    {
        if (!_disposed)
        {
            // Queues the refresh on the window's dispatcher so it runs on the UI thread whichever
            // thread raised Changed.
            _window.Dispatcher.BeginInvoke(new Action(async () => await RefreshAsync()));
        }
    }

    private async void ManageLicense(object? sender, EventArgs e)
    {
        // Prevents a second license dialog from opening while one is already shown.
        if (_disposed || _dialogOpen)
        {
            return;
        }
        _dialogOpen = true;
        try
        {
            var dialog = new LicenseWindow(_service, Current) { Owner = _window };
            dialog.ShowDialog();
            await RefreshAsync();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void Closed(object? sender, EventArgs e)
    {
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= TimerTick;
        _window.Loaded -= Loaded;
        _window.Activated -= Activated;
        _window.Closed -= Closed;
        _window.ManageLicenseRequested -= ManageLicense;
        _window.RetryLicenseRequested -= RetryLicense;
        _service.Changed -= ServiceChanged;
        // The coordinator disposes the service, so the service must not be used after the window
        // closes.
        _service.Dispose();
    }
}

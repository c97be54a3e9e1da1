/*
 * Shows the dashboard and statistics view models alongside a list of phone devices paired through
 * the relay, all taken from the app's service container. Two timers on the page's dispatcher queue
 * drive refreshes: every 2 seconds the dashboard refresh command runs, and every 15 seconds the
 * device list is reloaded from the relay. Arriving on the page refreshes both view models, starts
 * both timers and loads the device list at once. Leaving the page stops both timers. The remote
 * section appears only when remote access is enabled and saved server state exists, whose
 * credentials both listing and revoking use.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BribeTo.Presentation;
using Microsoft.UI.Xaml.Input;
using BribeTo.Persistence;
using BribeTo.RemoteAccess;
using System.Collections.ObjectModel;

namespace BribeTo.App.Pages;

public sealed partial class DashboardPage : Page
{
    private readonly DashboardViewModel _vm;
    private readonly StatisticsViewModel _stats;
    /// <summary>
    /// Set once as the list's ItemsSource; refreshes clear and refill this same collection instead
    /// of replacing it, so the binding stays attached.
    /// </summary>
    private readonly ObservableCollection<RemoteDeviceRow> _remoteDevices = new();
    private readonly DispatcherQueueTimer _timer;
    private readonly SettingsStore _settings;
    private readonly IRemoteServerStateStore _stateStore;
    private readonly ServerIdentityProvider _identity;
    private readonly BribeTo.RemoteAccess.RelayClient _relay;
    private readonly DispatcherQueueTimer _remoteTimer;

    public DashboardPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<DashboardViewModel>();
        _stats = App.Services.GetRequiredService<StatisticsViewModel>();
        DataContext = _vm;
        StatsRoot.DataContext = _stats;
        _settings = App.Services.GetRequiredService<SettingsStore>();
        _stateStore = App.Services.GetRequiredService<IRemoteServerStateStore>();
        _identity = App.Services.GetRequiredService<ServerIdentityProvider>();
        _relay = App.Services.GetRequiredService<BribeTo.RemoteAccess.RelayClient>();
        RemoteDevicesList.ItemsSource = _remoteDevices;
        // Both timers come from the page's DispatcherQueue, so Tick handlers run on the UI thread
        // and can update controls directly.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(2);
        // Only the dashboard view model is polled; statistics refresh only on navigation.
        _timer.Tick += (_, _) => _vm.RefreshCommand.Execute(null);
        _remoteTimer = DispatcherQueue.CreateTimer();
        _remoteTimer.Interval = TimeSpan.FromSeconds(15);
        _remoteTimer.Tick += async (_, _) => await RefreshRemoteAsync();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _vm.RefreshCommand.Execute(null);
        _stats.RefreshCommand.Execute(null);
        _timer.Start();
        _remoteTimer.Start();
        // Awaited after the timers start, so the device list fills immediately instead of after
        // the first 15-second tick.
        await RefreshRemoteAsync();
    }
    /// <summary>
    /// Stops polling while the page is not shown; the next OnNavigatedTo starts the timers again.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) { base.OnNavigatedFrom(e); _timer.Stop(); _remoteTimer.Stop(); }

    /// <summary>
    /// A missing setting, or any value other than "true" in any letter case, counts as disabled.
    /// </summary>
    private bool IsRemoteEnabled() =>
        string.Equals(_settings.Get("remote_access_enabled"), "true", StringComparison.OrdinalIgnoreCase);

    private async Task RefreshRemoteAsync()
    {
        var state = _stateStore.Load();
        if (!IsRemoteEnabled() || state is null)
        {
            RemoteSection.Visibility = Visibility.Collapsed;
            return;
        }

        RemoteSection.Visibility = Visibility.Visible;
        var server = _identity.Capture();
        // A null or empty hostname falls back to a generic label for this computer.
        var serverName = string.IsNullOrEmpty(server.Hostname) ? "este computador" : server.Hostname;
        ServerStatusText.Text = $"Este computador: {serverName} · registrado no relay (responde aos celulares pareados).";

        try
        {
            var now = DateTimeOffset.UtcNow;
            // Rows are collected here before the visible collection is cleared, so a failed relay
            // call leaves the previous list on screen.
            var rows = new List<RemoteDeviceRow>();
            foreach (var d in await _relay.ListDevicesAsync(state.Credentials))
            {
                // The same `now` goes to every row, so all rows are measured against one instant.
                rows.Add(new RemoteDeviceRow(d.DeviceId, d.Nickname, d.DeviceName, d.Status.ToString(), d.LastSeen, now));
            }

            _remoteDevices.Clear();
            foreach (var r in rows) _remoteDevices.Add(r);
            // The empty-state text shows only when the relay returned zero devices.
            RemoteDevicesEmpty.Visibility = _remoteDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            // Relay inacessível: a seção ainda mostra o estado local sem travar o dashboard.
        }
    }

    private async void RevokeRemote_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries its row; a click from anything without a
        // RemoteDeviceRow tag does nothing.
        if (sender is not FrameworkElement { Tag: RemoteDeviceRow row })
        {
            return;
        }

        var state = _stateStore.Load();
        // Without saved state there are no credentials to call the relay with, so the click is
        // ignored silently.
        if (state is null)
        {
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels instead of revoking.
        var confirm = new ContentDialog
        {
            Title = "Revogar dispositivo",
            Content = $"Remover o pareamento de \"{row.Nickname}\"? O aparelho perderá o acesso e precisará parear de novo.",
            PrimaryButtonText = "Revogar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Cancel, Escape or any result other than the primary button aborts before the relay is
        // contacted.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await _relay.RevokeDeviceAsync(state.Credentials, row.DeviceId);
            // Reloads so the revoked device disappears; errors from listing devices are swallowed
            // inside RefreshRemoteAsync and never reach this catch.
            await RefreshRemoteAsync();
        }
        catch (Exception)
        {
            // O relay não revogou: o celular continua pareado, e o usuário precisa saber disso.
            await new ContentDialog
            {
                Title = "Revogar dispositivo",
                Content = $"Não foi possível revogar \"{row.Nickname}\": o relay não respondeu ou recusou o pedido. O aparelho continua pareado; tente de novo.",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            }.ShowAsync();
        }
    }

    /// <summary>
    /// Each click creates and activates a new window.
    /// </summary>
    private void OpenDisclaimer_Click(object sender, RoutedEventArgs e) => new DisclaimerWindow().Activate();
}

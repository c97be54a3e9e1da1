/*
 * Hosts the navigation frame. Tags from the menu map to page types, and the configuration tags
 * require the configuration password once per window lifetime. A dispatcher timer polls provider
 * alerts every 30 seconds and shows them as toasts. The window also registers itself as the
 * presenter for batch decisions, and on startup it checks for an update whose toast action
 * installs it. Closing the window stops the timer and unregisters the toasts.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BribeTo.App.Notifications;
using BribeTo.App.Pages;
using BribeTo.Domain.Decisions;
using BribeTo.Presentation;
using BribeTo.Presentation.Updates;

namespace BribeTo.App;

/// <summary>
/// Janela principal: navegação entre as telas (as de configuração pedem a senha), alertas do
/// provedor e de atualização como toasts e a janela das decisões de lote.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The keys must equal the Tag strings of the menu items. Select uses First, which throws when
    /// no item has the tag, and Pages[tag] throws for an unknown key.
    /// </summary>
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["dashboard"] = typeof(DashboardPage),
        ["agents"] = typeof(AgentsListPage),
        ["providers"] = typeof(ProvidersPage),
        ["settings"] = typeof(SettingsPage),
        ["backup"] = typeof(BackupPage),
        ["registros"] = typeof(RegistrosPage),
        ["service"] = typeof(ServicePage),
    };

    private static readonly HashSet<string> Gated = ["providers", "settings", "backup", "service"];

    private readonly ToastAlertPresenter _toasts;
    private readonly ProviderAlertService _alerts;
    private readonly DispatcherQueueTimer _alertTimer;
    /// <summary>
    /// Once true, it stays true until the window is closed, so later gated tags open without asking
    /// again.
    /// </summary>
    private bool _configUnlocked;
    /// <summary>
    /// Set only when an available update was announced in a toast. Until then, InstallUpdateAsync
    /// does nothing.
    /// </summary>
    private UpdateDecision? _update;

    public MainWindow()
    {
        InitializeComponent();
        Title = "O Estagiário";
        var services = App.Services;
        _alerts = services.GetRequiredService<ProviderAlertService>();
        // The toast callbacks open the providers page or start installing the pending update.
        _toasts = new ToastAlertPresenter(DispatcherQueue, () => Select("providers"),
            services.GetRequiredService<IAlertSnoozeStore>(), () => _ = InstallUpdateAsync());
        _toasts.TryRegister();
        _alertTimer = DispatcherQueue.CreateTimer();
        _alertTimer.Interval = TimeSpan.FromSeconds(30);
        _alertTimer.Tick += (_, _) => ShowAlerts();
        _alertTimer.Start();
        services.GetRequiredService<BatchDecisionUiHost>().SetPresenter(PresentDecisionAsync);
        Closed += (_, _) =>
        {
            _alertTimer.Stop();
            _toasts.Unregister();
        };
        Select("dashboard");
        // Fire-and-forget: startup does not wait for the update check.
        _ = CheckUpdateAsync();
    }

    private void Select(string tag) =>
        Nav.SelectedItem = Nav.MenuItems.OfType<NavigationViewItem>().First(i => (string)i.Tag == tag);

    private async void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem { Tag: string tag }) return;
        // A refused or cancelled password selects the dashboard. That raises this handler again
        // with an ungated tag, which then navigates there.
        if (Gated.Contains(tag) && !_configUnlocked && !await AskPasswordAsync())
        {
            Select("dashboard");
            return;
        }
        ContentFrame.Navigate(Pages[tag]);
    }

    /// <summary>A senha de configuração (a personalizada, a do dia ou um código de desbloqueio).</summary>
    private async Task<bool> AskPasswordAsync()
    {
        var input = new PasswordBox { Header = "Senha de configuração" };
        var dialog = new ContentDialog
        {
            Title = "Acesso às configurações",
            Content = input,
            PrimaryButtonText = "Entrar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        // Only reached while locked, so a wrong password keeps the gate closed. The service
        // decides which passwords are accepted.
        _configUnlocked = App.Services.GetRequiredService<ConfigAccessService>().Verify(input.Password);
        if (!_configUnlocked)
            await new ContentDialog { Title = "Senha incorreta", CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
        return _configUnlocked;
    }

    private void ShowAlerts()
    {
        // With toasts unavailable, PollNew is not called on this tick.
        if (!_toasts.Available) return;
        foreach (var alert in _alerts.PollNew()) _toasts.Show(alert);
    }

    /// <summary>A decisão de lote numa janela, na thread da interface; fechar sem escolher devolve null.</summary>
    private Task<string?> PresentDecisionAsync(BatchQuestion question, CancellationToken cancellationToken)
    {
        // May be called off the UI thread, so the dialog is queued on the dispatcher and the
        // answer flows back through vm.Completion. Primary chooses option 0, Secondary chooses
        // option 1, and Close dismisses. A question with one option gives an empty secondary text,
        // which ContentDialog does not show as a button.
        var vm = new BatchDecisionViewModel(question);
        DispatcherQueue.TryEnqueue(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = vm.Header,
                Content = new TextBlock { Text = $"{vm.Title}\n\n{vm.Message}", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = vm.Options.ElementAtOrDefault(0)?.Label ?? string.Empty,
                SecondaryButtonText = vm.Options.ElementAtOrDefault(1)?.Label ?? string.Empty,
                CloseButtonText = "Decidir depois",
                XamlRoot = Content.XamlRoot,
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary) vm.Choose(vm.Options[0].Id);
            else if (result == ContentDialogResult.Secondary) vm.Choose(vm.Options[1].Id);
            else vm.Dismiss();
        });
        // Cancellation from the caller dismisses the view model, completing the task even if the
        // dialog is still open.
        cancellationToken.Register(vm.Dismiss);
        return vm.Completion;
    }

    private async Task CheckUpdateAsync()
    {
        var manifest = await App.Services.GetRequiredService<UpdateFetcher>().FetchAsync();
        if (manifest is null) return;
        var decision = App.Services.GetRequiredService<UpdateChecker>().Decide(manifest);
        // Nothing is stored or shown unless an update is available and toasts can be displayed.
        if (decision.Availability != UpdateAvailability.Available || !_toasts.Available) return;
        _update = decision;
        _toasts.Show(new ProviderAlert("Nova versão disponível",
            $"A versão {decision.Version} do O Estagiário está disponível. {decision.Notes}".Trim(),
            ProviderAlertCategory.Generic, $"AppUpdate:{decision.Version}", ActionLabel: "Ver atualização"));
    }

    private async Task InstallUpdateAsync()
    {
        if (_update is null) return;
        var result = await App.Services.GetRequiredService<UpdateInstaller>().InstallAsync(_update);
        // After a successful install the app exits. Otherwise the failure reason is shown in a
        // dialog queued on the UI thread, since this may resume off it.
        if (result.Success)
        {
            Application.Current.Exit();
            return;
        }
        DispatcherQueue.TryEnqueue(async () => await new ContentDialog
        {
            Title = "Atualização", Content = result.Reason, CloseButtonText = "OK", XamlRoot = Content.XamlRoot,
        }.ShowAsync());
    }
}

/*
 * Shows provider alerts as Windows app notifications and turns clicks on them back into app
 * actions. TryRegister must succeed before Show is used: it hooks OnInvoked to the manager's
 * activation event and records success in a flag that Available exposes and Unregister clears.
 * Show builds a toast tagged with the alert key, with at most one primary action button plus a
 * snooze button. OnInvoked reads the chosen action from the activation arguments and runs it on
 * the UI dispatcher queue.
 */
using System;
using Microsoft.UI.Dispatching;
using BribeTo.Presentation;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Foundation;
using Windows.System;

namespace BribeTo.App.Notifications;

/// <summary>Presenter de toasts Windows.</summary>
public sealed class ToastAlertPresenter
{
    /// <summary>
    /// Every alert toast shares this group, so a later alert with the same key replaces the earlier
    /// toast instead of stacking.
    /// </summary>
    private const string Group = "provider-alerts";
    private readonly DispatcherQueue _ui;
    private readonly Action _openProviders;
    private readonly IAlertSnoozeStore _snooze;
    /// <summary>
    /// When no callback is given, an openUpdate activation does nothing.
    /// </summary>
    private readonly System.Action? _openUpdate;
    private bool _registered;

    public ToastAlertPresenter(DispatcherQueue ui, Action openProviders, IAlertSnoozeStore snooze, Action? openUpdate = null)
    {
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _openProviders = openProviders ?? throw new ArgumentNullException(nameof(openProviders));
        _snooze = snooze ?? throw new ArgumentNullException(nameof(snooze));
        _openUpdate = openUpdate;
    }

    public bool Available => _registered;

    /// <summary>
    /// The handler is attached before Register so an activation arriving during registration is not
    /// lost. On any failure Available stays false and callers should skip Show. A second call after
    /// success changes nothing.
    /// </summary>
    public bool TryRegister()
    {
        if (_registered) return true;
        try
        {
            // Detached first, so a retry after a failed registration never attaches it twice.
            AppNotificationManager.Default.NotificationInvoked -= OnInvoked;
            AppNotificationManager.Default.NotificationInvoked += OnInvoked;
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception)
        {
            _registered = false;
        }

        return _registered;
    }

    public void Unregister()
    {
        // Without a successful registration there is no handler or registration to undo.
        if (!_registered)
        {
            return;
        }

        try
        {
            AppNotificationManager.Default.NotificationInvoked -= OnInvoked;
            AppNotificationManager.Default.Unregister();
        }
        catch (Exception)
        {
        }

        // Reset even if unregistering threw, so a later TryRegister hooks and registers again.
        _registered = false;
    }

    public void Show(ProviderAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);

        var builder = new AppNotificationBuilder()
            .AddText(alert.Title)
            .AddText(alert.Message)
            .SetTag(alert.Key)
            .SetGroup(Group);

        // Update alerts are recognised by key prefix and also put openUpdate on the toast body, so
        // a click on the toast itself opens the update. The three branches are exclusive: the
        // first match wins, and an alert matching none gets only the snooze button.
        if (alert.Key.StartsWith("AppUpdate:", StringComparison.Ordinal))
        {
            builder.AddArgument("action", "openUpdate");
            builder.AddButton(new AppNotificationButton(alert.ActionLabel ?? "Ver atualização").AddArgument("action", "openUpdate"));
        }
        else if (alert.OpenProvidersScreen)
        {
            builder.AddButton(new AppNotificationButton(alert.ActionLabel ?? "Abrir Provedores de IA").AddArgument("action", "openProviders"));
        }
        else if (!string.IsNullOrWhiteSpace(alert.ActionUrl))
        {
            builder.AddButton(new AppNotificationButton(alert.ActionLabel ?? "Resolver").AddArgument("action", "openUrl").AddArgument("url", alert.ActionUrl));
        }

        // Carries the alert key so OnInvoked can tell the store which alert to mute.
        builder.AddButton(new AppNotificationButton("Adiar 8h").AddArgument("action", "snooze").AddArgument("key", alert.Key));
        AppNotificationManager.Default.Show(builder.BuildNotification());
    }

    /// <summary>
    /// The arguments are read here, and the action is queued to the UI dispatcher so navigation and
    /// launcher calls run on that thread.
    /// </summary>
    private void OnInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        string action;
        var arguments = args.Arguments;
        // With no action argument, action stays null and the switch below matches nothing.
        arguments.TryGetValue("action", out action);
        _ui.TryEnqueue(() =>
        {
            switch (action)
            {
                case "openProviders":
                    _openProviders();
                    break;
                case "openUpdate":
                    _openUpdate?.Invoke();
                    break;
                case "openUrl":
                    // Only an absolute URI is launched; a missing or relative url is ignored, and
                    // the launch is not awaited.
                    if (arguments.TryGetValue("url", out var url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    {
                        _ = Launcher.LaunchUriAsync(uri);
                    }
                    break;
                case "snooze":
                    if (arguments.TryGetValue("key", out var key))
                    {
                        // The snooze runs eight hours from the click: a click at 10:00 UTC mutes
                        // the alert until 18:00 UTC.
                        _snooze.Snooze(key, DateTimeOffset.UtcNow.AddHours(8));
                    }
                    break;
            }
        });
    }
}

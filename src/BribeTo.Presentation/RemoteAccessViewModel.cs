/*
 * Backs the remote-access switch by reading the enabled setting and the state the service saved,
 * then showing a status line and, while a pairing code is still valid, the code, its expiry and
 * the QR text. Toggling Enabled writes the setting and reloads everything, and the constructor
 * loads once so the view starts filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Domain.Abstractions;
using BribeTo.Persistence;
using BribeTo.Remote.Contract;
using BribeTo.RemoteAccess;

namespace BribeTo.Presentation;

/// <summary>
/// A chave "Acesso remoto" das configurações: liga e desliga o trabalho remoto do serviço, mostra o
/// diagnóstico e, ligado e registrado, o código de pareamento vigente e o texto do QR.
/// </summary>
public sealed partial class RemoteAccessViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly IRemoteServerStateStore _states;
    private readonly RelayClient _relay;
    private readonly IClock _clock;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Raising HasPairCode here keeps the view's visibility binding in step with every PairCode
    /// change.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPairCode))] private string? _pairCode;
    [ObservableProperty] private string? _pairCodeExpiry;
    [ObservableProperty] private string? _qrText;

    public bool HasPairCode => PairCode is not null;

    public RemoteAccessViewModel(SettingsStore settings, IRemoteServerStateStore states, RelayClient relay, IClock clock)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _states = states ?? throw new ArgumentNullException(nameof(states));
        _relay = relay ?? throw new ArgumentNullException(nameof(relay));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        Refresh();
    }

    partial void OnEnabledChanged(bool value)
    {
        // Written as lowercase text, which IsEnabled reads back case-insensitively.
        _settings.Set(RemoteAccessWorker.EnabledSettingKey, value ? "true" : "false");
        Refresh();
    }

    /// <summary>Relê a chave e o estado gravado pelo serviço (o código se renova sozinho).</summary>
    [RelayCommand]
    private void Refresh()
    {
        // The generated setter calls OnEnabledChanged only when the value differs, so this can
        // write the same value back and rerun Refresh once; that second pass sees no change and
        // stops.
        Enabled = RemoteAccessWorker.IsEnabled(_settings.Get(RemoteAccessWorker.EnabledSettingKey));
        var state = _states.Load();
        var now = _clock.UtcNow;
        StatusMessage = RemoteAccessStatus.Describe(Enabled, state is not null, state?.LastHeartbeatAt, state?.LastError, now).Message;
        // Needs saved state with both code and expiry, and an expiry still in the future;
        // otherwise all three fields are cleared.
        if (Enabled && state is { PairCode: { } code, PairCodeExpiresAt: { } expires } && expires > now)
        {
            PairCode = code;
            PairCodeExpiry = $"Válido até {expires.ToLocalTime():HH:mm}";
            // Packs the relay address, account id, code and desktop public key as JSON.
            QrText = RemoteJson.Serialize(new QrPayload(_relay.BaseAddress.ToString(), state.Credentials.AccountId, code, state.DesktopPublicKeyBase64));
        }
        else
        {
            PairCode = PairCodeExpiry = QrText = null;
        }
    }
}

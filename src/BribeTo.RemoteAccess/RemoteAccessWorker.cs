using System.Security.Cryptography;
using System.Text;
using BribeTo.Remote.Contract;
using BribeTo.Remote.Crypto;

namespace BribeTo.RemoteAccess;

/// <summary>
/// Um ciclo do acesso remoto do PC, só com a chave do usuário (<see cref="EnabledSettingKey"/>)
/// ligada: registra a conta no relay (uma vez), mantém um código de pareamento vivo, atende
/// pareamentos e comandos dos celulares (tudo selado ponta a ponta), publica as decisões
/// pendentes e respondidas e esquece os aparelhos revogados.
/// </summary>
public sealed class RemoteAccessWorker
{
    public const string EnabledSettingKey = "remote_access_enabled";
    private static readonly TimeSpan PairCodeMargin = TimeSpan.FromSeconds(30);

    private readonly RelayClient _relay;
    private readonly IRemoteServerStateStore _states;
    private readonly IRemoteDeviceKeyStore _devices;
    private readonly ServerIdentityProvider _identity;
    private readonly RemoteCommandExecutor _executor;
    private readonly IConfigPasswordVerifier _password;
    private readonly IRemoteDecisionFeed _decisions;
    private readonly IKeyValueStore _settings;
    /// <summary>Um canal por celular durante a vida do processo (os contadores anti-replay vivem nele).</summary>
    private readonly Dictionary<string, SecureChannel> _channels = new(StringComparer.Ordinal);

    public RemoteAccessWorker(RelayClient relay, IRemoteServerStateStore states, IRemoteDeviceKeyStore devices,
        ServerIdentityProvider identity, RemoteCommandExecutor executor, IConfigPasswordVerifier password,
        IRemoteDecisionFeed decisions, IKeyValueStore settings)
    {
        _relay = relay ?? throw new ArgumentNullException(nameof(relay));
        _states = states ?? throw new ArgumentNullException(nameof(states));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _password = password ?? throw new ArgumentNullException(nameof(password));
        _decisions = decisions ?? throw new ArgumentNullException(nameof(decisions));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>Só o texto "true" (em qualquer caixa) liga o acesso remoto; ausente ou outro valor, desligado.</summary>
    public static bool IsEnabled(string? settingValue) => string.Equals(settingValue, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Uma volta completa; a falha fica em <see cref="RemoteServerState.LastError"/> e é relançada.</summary>
    public async Task CycleAsync(CancellationToken cancellationToken)
    {
        if (!IsEnabled(_settings.Get(EnabledSettingKey))) return;
        var state = _states.Load();
        try
        {
            state ??= await RegisterAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            if (state.PairCode is null || state.PairCodeExpiresAt is not { } expires || expires - PairCodeMargin <= now)
            {
                var code = await _relay.CreatePairCodeAsync(state.Credentials, cancellationToken).ConfigureAwait(false);
                state.PairCode = code.PairCode;
                state.PairCodeExpiresAt = code.ExpiresAt;
            }

            var poll = await _relay.PollAsync(state.Credentials, cancellationToken).ConfigureAwait(false);
            foreach (var command in poll.Commands)
            {
                if (command.Kind == CommandKind.Pair) await PairAsync(state, command, cancellationToken).ConfigureAwait(false);
                else await ExecuteAsync(state, command, cancellationToken).ConfigureAwait(false);
            }
            await PublishDecisionsAsync(state, cancellationToken).ConfigureAwait(false);
            await ForgetRevokedAsync(state, cancellationToken).ConfigureAwait(false);

            state.LastHeartbeatAt = DateTimeOffset.UtcNow;
            state.LastError = null;
            _states.Save(state);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            if (state is not null)
            {
                state.LastError = ex.Message;
                _states.Save(state);
            }
            throw;
        }
    }

    private async Task<RemoteServerState> RegisterAsync(CancellationToken ct)
    {
        var keys = RemoteKeyPair.Generate();
        var registered = await _relay.RegisterAsync(new RegisterRequest(Guid.NewGuid().ToString("N"),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), _identity.Capture(), keys.PublicKeyBase64), ct).ConfigureAwait(false);
        var state = new RemoteServerState
        {
            Credentials = new RelayCredentials(registered.AccountId, registered.Secret),
            DesktopPrivateKeyBase64 = keys.PrivateKeyBase64,
            DesktopPublicKeyBase64 = keys.PublicKeyBase64,
        };
        _states.Save(state);
        return state;
    }

    /// <summary>
    /// Abre o sobre do pedido com a chave do PC; aceita só com o código vigente, o mesmo aparelho e a
    /// senha de configuração certa. Aceito: guarda a chave do celular, aprova e responde selado;
    /// recusado: responde a recusa e revoga. O código usado não vale de novo.
    /// </summary>
    private async Task PairAsync(RemoteServerState state, CommandDto command, CancellationToken ct)
    {
        PairingRequest? request = null;
        try
        {
            var envelope = RemoteJson.Deserialize<PairingEnvelope>(Convert.FromBase64String(command.PayloadBase64));
            using var opener = SecureChannel.Establish(state.DesktopPrivateKeyBase64, envelope.PhonePublicKeyBase64, ChannelRole.Desktop);
            request = RemoteJson.Deserialize<PairingRequest>(opener.Open(Convert.FromBase64String(envelope.SealedRequestBase64)));
        }
        catch (Exception ex) when (ex is SecureChannelException or FormatException or System.Text.Json.JsonException)
        {
        }

        var accepted = request is not null
            && request.PairCode == state.PairCode && state.PairCodeExpiresAt > DateTimeOffset.UtcNow
            && request.DeviceId == command.FromDeviceId
            && _password.Verify(request.ConfigPassword);
        state.PairCode = null;
        if (request is not null)
        {
            if (accepted)
            {
                _devices.Set(command.FromDeviceId, request.PhonePublicKeyBase64);
                if (_channels.Remove(command.FromDeviceId, out var previous)) previous.Dispose();
            }
            var result = accepted
                ? new PairingResult(true, state.Credentials.AccountId)
                : new PairingResult(false, state.Credentials.AccountId, Error: "Pareamento recusado: código ou senha de configuração incorretos.");
            var channel = accepted ? Channel(state, command.FromDeviceId, request.PhonePublicKeyBase64)
                : SecureChannel.Establish(state.DesktopPrivateKeyBase64, request.PhonePublicKeyBase64, ChannelRole.Desktop);
            var sealedResult = Seal(channel, result);
            if (!accepted) channel.Dispose();
            if (accepted) await _relay.ApproveDeviceAsync(state.Credentials, command.FromDeviceId, ct).ConfigureAwait(false);
            await _relay.PostResultAsync(state.Credentials, new PostResultRequest(command.FromDeviceId, sealedResult), ct).ConfigureAwait(false);
        }
        if (!accepted) await _relay.RevokeDeviceAsync(state.Credentials, command.FromDeviceId, ct).ConfigureAwait(false);
    }

    /// <summary>Comando de um celular pareado: abre, executa e devolve a resposta selada. Envelope repetido ou alheio é ignorado.</summary>
    private async Task ExecuteAsync(RemoteServerState state, CommandDto command, CancellationToken ct)
    {
        if (_devices.GetPhonePublicKey(command.FromDeviceId) is not { } phoneKey) return;
        var channel = Channel(state, command.FromDeviceId, phoneKey);
        RemoteCommand remote;
        try
        {
            remote = RemoteJson.Deserialize<RemoteCommand>(channel.Open(Convert.FromBase64String(command.PayloadBase64)));
        }
        catch (Exception ex) when (ex is SecureChannelException or FormatException or System.Text.Json.JsonException)
        {
            return;
        }
        var response = await _executor.ExecuteAsync(remote, ct).ConfigureAwait(false);
        await _relay.PostResultAsync(state.Credentials, new PostResultRequest(command.FromDeviceId, Seal(channel, response)), ct).ConfigureAwait(false);
    }

    /// <summary>As decisões pedidas e respondidas viram eventos selados para cada celular pareado.</summary>
    private async Task PublishDecisionsAsync(RemoteServerState state, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var requested = _decisions.PendingToBroadcast();
        var answered = _decisions.AnsweredToBroadcast();
        var events = requested.Select(r => RemoteDecisions.RequestedEvent(0, r, now))
            .Concat(answered.Select(a => RemoteDecisions.AnsweredEvent(0, a, now))).ToList();
        if (events.Count == 0) return;
        foreach (var (deviceId, phoneKey) in _devices.All())
        {
            var channel = Channel(state, deviceId, phoneKey);
            var payloads = events.Select(e => Seal(channel, e)).ToList();
            await _relay.PostEventsAsync(state.Credentials, deviceId, new PostEventsRequest(payloads), ct).ConfigureAwait(false);
        }
        foreach (var r in requested) _decisions.MarkRequestedPublished(r.DecisionId);
        foreach (var a in answered) _decisions.MarkAnsweredPublished(a.DecisionId);
    }

    /// <summary>O relay não lista os revogados: celular guardado que não está na lista (ou venceu) é esquecido.</summary>
    private async Task ForgetRevokedAsync(RemoteServerState state, CancellationToken ct)
    {
        var listed = (await _relay.ListDevicesAsync(state.Credentials, ct).ConfigureAwait(false))
            .Where(d => d.Status is not (DeviceStatus.Revoked or DeviceStatus.Expired)).Select(d => d.DeviceId).ToHashSet(StringComparer.Ordinal);
        foreach (var deviceId in _devices.All().Keys.Where(id => !listed.Contains(id)).ToList())
        {
            _devices.Remove(deviceId);
            if (_channels.Remove(deviceId, out var channel)) channel.Dispose();
        }
    }

    /// <summary>O valor em JSON, selado para o celular do canal, em Base64 (o que o relay carrega).</summary>
    private static string Seal<T>(SecureChannel channel, T value) =>
        Convert.ToBase64String(channel.Seal(Encoding.UTF8.GetBytes(RemoteJson.Serialize(value))));

    private SecureChannel Channel(RemoteServerState state, string deviceId, string phoneKey)
    {
        if (!_channels.TryGetValue(deviceId, out var channel))
            _channels[deviceId] = channel = SecureChannel.Establish(state.DesktopPrivateKeyBase64, phoneKey, ChannelRole.Desktop);
        return channel;
    }
}

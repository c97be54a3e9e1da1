/*
 * Acts as the phone against the relay's HTTP API, so tests can pair a device, send sealed commands
 * and read back what the desktop sends. Pairing seals the request with a throwaway key pair, while
 * the phone's lasting key pair builds the channel used for every later seal and open. PairAsync
 * must run before SendAsync or SyncAsync, because both use the channel it creates. StatusAsync
 * sets the bearer token used on later requests, and SyncAsync advances a sequence cursor so each
 * item is fetched once.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using BribeTo.Remote.Contract;
using BribeTo.Remote.Crypto;
using BribeTo.RemoteAccess;

namespace BribeTo.Tests;

/// <summary>The phone side of the relay protocol, for the tests only (the phone app is another program).</summary>
internal sealed class Phone(string relayBase)
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(relayBase) };
    /// <summary>
    /// This key pair lives for the whole Phone. Its public half is sent in the pairing request, and
    /// its private half builds the command channel.
    /// </summary>
    private readonly RemoteKeyPair _keys = RemoteKeyPair.Generate();
    private SecureChannel? _channel;
    /// <summary>
    /// The Seq of the last item SyncAsync received; it starts at 0.
    /// </summary>
    private long _seq;

    public string DeviceId { get; } = Guid.NewGuid().ToString("N");

    public async Task<PairSubmitOutcome> PairAsync(RemoteServerState desktop, string configPassword)
    {
        var ephemeral = RemoteKeyPair.Generate();
        // Only the pairing request is sealed with the ephemeral key. Its public key travels in the
        // submit request so the relay side can open the sealed request.
        using var sealer = SecureChannel.Establish(ephemeral.PrivateKeyBase64, desktop.DesktopPublicKeyBase64, ChannelRole.Mobile);
        var request = new PairingRequest(desktop.PairCode!, _keys.PublicKeyBase64, DeviceId, "Pixel 9", "Celular da obra", configPassword);
        var sealedRequest = sealer.Seal(Encoding.UTF8.GetBytes(RemoteJson.Serialize(request)));
        // The lasting channel is set before the post, so it exists whatever outcome the pairing
        // returns.
        _channel = SecureChannel.Establish(_keys.PrivateKeyBase64, desktop.DesktopPublicKeyBase64, ChannelRole.Mobile);
        var response = await _http.PostAsJsonAsync("pair", new PairSubmitRequest(desktop.PairCode!, DeviceId, "Pixel 9", "Celular da obra",
            ephemeral.PublicKeyBase64, Convert.ToBase64String(sealedRequest)), RemoteJson.Options);
        return (await response.Content.ReadFromJsonAsync<PairSubmitResponse>(RemoteJson.Options))!.Outcome;
    }

    public async Task<DeviceStatus> StatusAsync()
    {
        var status = (await _http.GetFromJsonAsync<PairStatusResponse>($"pair/{DeviceId}", RemoteJson.Options))!;
        // An empty token leaves the headers unchanged. A non-empty one becomes the Authorization
        // header for every later request.
        if (status.DeviceToken.Length > 0) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", status.DeviceToken);
        return status.Status;
    }

    /// <summary>Seals and submits a command; returns the sealed payload (to replay it).</summary>
    public async Task<string> SendAsync(RemoteCommand command)
    {
        // The command is serialized to JSON, converted to UTF-8, sealed and then Base64-encoded.
        // The returned payload can be given to ResendAsync to submit the same bytes again.
        var payload = Convert.ToBase64String(_channel!.Seal(Encoding.UTF8.GetBytes(RemoteJson.Serialize(command))));
        await ResendAsync(command.CommandId, payload);
        return payload;
    }

    public async Task ResendAsync(string commandId, string payload) =>
        (await _http.PostAsJsonAsync("commands", new SubmitCommandRequest(commandId, payload), RemoteJson.Options)).EnsureSuccessStatusCode();

    /// <summary>The results and events sent to this phone since the last sync, opened.</summary>
    public async Task<List<(DownKind Kind, byte[] Json)>> SyncAsync()
    {
        var sync = (await _http.GetFromJsonAsync<SyncResponse>($"sync?after={_seq}", RemoteJson.Options))!;
        var items = new List<(DownKind, byte[])>();
        foreach (var item in sync.Items)
        {
            // The cursor moves to each item's Seq in list order. If items 3 and 4 arrive, the next
            // call asks for "sync?after=4".
            _seq = item.Seq;
            items.Add((item.Kind, _channel!.Open(Convert.FromBase64String(item.PayloadBase64))));
        }
        return items;
    }
}

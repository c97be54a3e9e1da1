/*
 * Wraps each relay endpoint as a typed call through one SendAsync helper. Paths are relative and
 * resolve against HttpClient.BaseAddress. Register sends no credentials, while every other call
 * sends account and secret as Basic auth. Bodies and replies use RemoteJson options, so enums
 * travel as text. Device ids are escaped before they go into paths and the query string.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>
/// O lado do PC no relay: caminhos relativos ao endereço-base, JSON do <see cref="RemoteJson"/>,
/// autenticação Basic (conta:segredo). Resposta de erro lança.
/// </summary>
public sealed class RelayClient(HttpClient http)
{
    /// <summary>O endereço do relay, que vai no QR do pareamento.</summary>
    public Uri BaseAddress => http.BaseAddress ?? throw new InvalidOperationException("Relay sem endereço-base.");

    public Task<RegisterResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<RegisterResponse>(HttpMethod.Post, "register", null, request, cancellationToken);

    public Task<PairCodeResponse> CreatePairCodeAsync(RelayCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync<PairCodeResponse>(HttpMethod.Post, "pair-code", credentials, null, cancellationToken);

    public Task<List<DeviceDto>> ListDevicesAsync(RelayCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync<List<DeviceDto>>(HttpMethod.Get, "devices", credentials, null, cancellationToken);

    /// <summary>
    /// The object type argument tells SendAsync to skip reading the reply body.
    /// </summary>
    public Task ApproveDeviceAsync(RelayCredentials credentials, string deviceId, CancellationToken cancellationToken = default) =>
        SendAsync<object>(HttpMethod.Post, $"devices/{Uri.EscapeDataString(deviceId)}/approve", credentials, null, cancellationToken);

    public Task RevokeDeviceAsync(RelayCredentials credentials, string deviceId, CancellationToken cancellationToken = default) =>
        SendAsync<object>(HttpMethod.Post, $"devices/{Uri.EscapeDataString(deviceId)}/revoke", credentials, null, cancellationToken);

    public Task<PollResponse> PollAsync(RelayCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync<PollResponse>(HttpMethod.Get, "poll", credentials, null, cancellationToken);

    public Task PostResultAsync(RelayCredentials credentials, PostResultRequest result, CancellationToken cancellationToken = default) =>
        SendAsync<object>(HttpMethod.Post, "results", credentials, result, cancellationToken);

    public Task<PostEventsResponse> PostEventsAsync(RelayCredentials credentials, string deviceId, PostEventsRequest events,
        CancellationToken cancellationToken = default) =>
        SendAsync<PostEventsResponse>(HttpMethod.Post, $"events?deviceId={Uri.EscapeDataString(deviceId)}", credentials, events, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, RelayCredentials? credentials, object? body, CancellationToken ct)
    {
        // The relative path needs the client's BaseAddress to be set for the request to resolve.
        using var request = new HttpRequestMessage(method, path);
        if (credentials is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.AccountId}:{credentials.Secret}")));
        // The runtime type is used, so the body is serialized as its actual record and not as
        // object.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: RemoteJson.Options);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // Any non-success status throws here, so callers see relay refusals as exceptions.
        response.EnsureSuccessStatusCode();
        // A declared zero-length body returns default, which is null for the reference types used
        // here. An unknown length still goes to parsing.
        if (typeof(T) == typeof(object) || response.Content.Headers.ContentLength == 0) return default!;
        // A JSON null reply is turned into an exception that names the path.
        return await response.Content.ReadFromJsonAsync<T>(RemoteJson.Options, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"O relay respondeu vazio em '{path}'.");
    }
}

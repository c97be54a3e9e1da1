namespace BribeTo.RemoteAccess;

/// <summary>Credenciais da conta do PC no relay (Basic AccountId:Secret).</summary>
public sealed record RelayCredentials(string AccountId, string Secret);

/// <summary>
/// O estado do PC no acesso remoto: a conta no relay, o par de chaves do desktop (Base64, como
/// <c>RemoteKeyPair</c> o dá), o código de pareamento vigente e o último contato com o relay.
/// </summary>
public sealed class RemoteServerState
{
    public RelayCredentials Credentials { get; set; } = new("", "");
    public string DesktopPrivateKeyBase64 { get; set; } = "";
    public string DesktopPublicKeyBase64 { get; set; } = "";
    public string? PairCode { get; set; }
    public DateTimeOffset? PairCodeExpiresAt { get; set; }
    public DateTimeOffset? LastHeartbeatAt { get; set; }
    public string? LastError { get; set; }
}

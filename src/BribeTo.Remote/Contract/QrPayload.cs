namespace BribeTo.Remote.Contract;

/// <summary>
/// Conteúdo do QR de pareamento: relayUrl, accountId, pairCode efémero e a
/// chave pública do desktop. Nunca contém segredos de transporte.
/// </summary>
public sealed record QrPayload(string RelayUrl, string AccountId, string PairCode, string DesktopPublicKeyBase64, int Version = 1);

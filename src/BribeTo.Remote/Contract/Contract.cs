using System.Security.Cryptography;
using System.Text.Json;

namespace BribeTo.Remote.Contract;

/// <summary>
/// Pedido de pareamento que o celular envia ao PC. Vai cifrado num sobre
/// (<see cref="PairingEnvelope"/>) somente depois que o app tem a chave pública do PC
/// (recebida no QR); o relay nunca enxerga estes campos em claro.
/// </summary>
/// <param name="PairCode">Código de 6 dígitos mostrado no PC.</param>
/// <param name="PhonePublicKeyBase64">Chave pública X25519 (SPKI) do celular, base64.</param>
/// <param name="DeviceId">Id estável do dispositivo (GUID). Chave de casamento anti-race.</param>
/// <param name="DeviceName">Nome para exibir na lista de dispositivos autorizados.</param>
/// <param name="Nickname">Apelido escolhido pelo dono para identificar o dispositivo.</param>
/// <param name="ConfigPassword">Senha do "Configurar Sistema"; o PC registra o hash. Opcional (vazio = sem hash).</param>
public sealed record PairingRequest(
    string PairCode,
    string PhonePublicKeyBase64,
    string DeviceId,
    string DeviceName,
    string Nickname,
    string ConfigPassword);

/// <summary>
/// Resposta ao pareamento, que volta cifrada de PC→celular via relay. O token é usado
/// para assinar comandos futuros (anti-replay).
/// </summary>
/// <param name="Success">True quando o pareamento foi aceito.</param>
/// <param name="AccountId">Identificador estável da conta do dono (igual ao do celular).</param>
/// <param name="DeviceToken">Token opaco de longa duração retornado ao celular; é assinado nos comandos.</param>
/// <param name="Error">Mensagem amigável quando <see cref="Success"/> é false.</param>
public sealed record PairingResult(
    bool Success,
    string AccountId,
    string? DeviceToken = null,
    string? Error = null);

/// <summary>
/// Sobre gerado pelo celular: ele cifra <see cref="PairingRequest"/> (ECIES) com a chave
/// pública do PC que veio no QR e só publica o sobre no relay. O PC abre com sua chave
/// privada — o relay nunca observa o <c>device_id</c> nem o <c>pair_code</c>
/// em claro. <see cref="PhonePublicKeyBase64"/> é uma chave efêmera só para este sobre
/// (padrão libsodium: ECDH contra ela com a secreta do PC).
/// </summary>
public sealed record PairingEnvelope(string PhonePublicKeyBase64, string SealedRequestBase64);

/// <summary>
/// Representação estável de um agendamento para enviar via JSON do PC até o app. Não inclui
/// excludedDates/holidayHandling — o app não usa isso e o objeto fica pequeno para a relay.
/// </summary>
public sealed record RemoteScheduleDto(
    string Id,
    string Name,
    string Specialty,
    bool Active,
    string Periodicity,
    string NextRun,
    string LastRun,
    bool RemoteAllowed);

/// <summary>
/// Cópia de leitura do andamento de uma execução. <see cref="Percent"/> é -1 quando o papel
/// está indeterminado (carga do TOTVS, ETA desconhecido) — o app mostra barra contínua.
/// </summary>
public sealed record RemoteJobDto(
    string Id,
    string ScheduleId,
    string ScheduleName,
    string Status,
    string Stage,
    int Percent,
    string StartedAt,
    string? FinishedAt);

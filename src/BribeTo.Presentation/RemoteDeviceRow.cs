using System;
using System.Globalization;

namespace BribeTo.Presentation;

/// <summary>
/// Uma linha já "apresentável" da área de aparelhos pareados — o mesmo padrão de <see cref="LogRow"/>/
/// <see cref="RemoteAccessStatus"/>: a formatação de tela (status presencial, apelido padrão,
/// data relativa, quais botões cada estado permite) vive aqui, fora do WebView2/WPF, pra ter teste
/// de unidade.
///
/// Recebe strings já resolvidas do relay (o VM tira do JSON cru de <c>GET /v1/devices</c>) em vez do
/// JSON em si, porque é o que a tela precisa do mesmo jeito e elimina a dependência de JsonElement
/// no teste.
/// </summary>
public sealed class RemoteDeviceRow
{
    public RemoteDeviceRow(
        string deviceId,
        string nickname,
        string deviceName,
        string statusName,
        DateTimeOffset lastSeen,
        DateTimeOffset now)
    {
        DeviceId = deviceId;
        // A blank nickname gets a visible placeholder so the list row is never empty. DeviceName
        // falls back to an empty string when null.
        Nickname = string.IsNullOrWhiteSpace(nickname) ? "(sem apelido)" : nickname;
        DeviceName = deviceName ?? string.Empty;
        // Active and Revoked are matched case-insensitively here. FriendlyStatus matches
        // case-sensitively, so "active" sets IsActive but shows the raw text as its label.
        IsActive = string.Equals(statusName, "Active", StringComparison.OrdinalIgnoreCase);
        IsRevoked = string.Equals(statusName, "Revoked", StringComparison.OrdinalIgnoreCase);
        StatusLabel = FriendlyStatus(statusName);
        // Online needs Active status and a last-seen time within 2 minutes, at most 5 s in the
        // future. A device seen 1 minute ago is Online, 3 minutes ago is Offline.
        IsOnline = IsActive && now - lastSeen <= OnlineWindow && lastSeen <= now.AddSeconds(5);
        PresenceLabel = !IsActive ? string.Empty : IsOnline ? "Online" : "Offline";
        LastSeenLabel = "Último acesso: " + Relative(lastSeen, now);
        // Um aparelho já revogado não deixa o botão de revogar ficar ativo de novo — ação definitiva
        // precisa de confirmação, nunca de re-clique por engano.
        CanRevoke = !IsRevoked;
    }

    public string DeviceId { get; }
    public string Nickname { get; }
    public string DeviceName { get; }
    public string StatusLabel { get; }
    public bool IsActive { get; }
    public bool IsRevoked { get; }
    /// <summary>True só se está <see cref="IsActive"/> E foi visto dentro da janela de <see cref="OnlineWindow"/>.</summary>
    public bool IsOnline { get; }
    /// <summary>"Online"/"Offline" pra app ativo; vazio se Pendente/Revogado/Expirado (o status textual já cobre).</summary>
    public string PresenceLabel { get; }
    public string LastSeenLabel { get; }
    /// <summary>Linha única da lista: "Status · último acesso".</summary>
    public string Detail => StatusLabel + " · " + LastSeenLabel;
    public bool CanRevoke { get; }

    private static string FriendlyStatus(string statusName) => statusName switch
    {
        "Active" => "Ativo",
        "Pending" => "Pendente (aguardando pareamento)",
        "Revoked" => "Revogado",
        "Expired" => "Expirado (inativo há muito tempo)",
        _ => statusName ?? string.Empty,
    };

    /// <summary>"agora há pouco" / "há 3 min" / "há 5 h" / "ontem" / "há 3 dias" / "dd/MM/yyyy" — folgada por design, não pra oscilar toda hora.</summary>
    public static string Relative(DateTimeOffset when, DateTimeOffset now)
    {
        // A future timestamp is clamped to zero age, so clock skew reads "agora há pouco" instead
        // of a negative count.
        var age = now - when;
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;

        if (age < TimeSpan.FromMinutes(1)) return "agora há pouco";
        // Values are truncated, not rounded: 59 s gives "agora há pouco", 90 min gives "há 1 h",
        // and 23 h 59 min gives "há 23 h".
        if (age < TimeSpan.FromHours(1)) return $"há {(int)age.TotalMinutes} min";
        if (age < TimeSpan.FromHours(24)) return $"há {(int)age.TotalHours} h";
        // 30 h is 1.25 days, which truncates to 1 and reads "ontem". 6.9 days gives "há 6 dias".
        if (age < TimeSpan.FromDays(7)) { var d = (int)age.TotalDays; return d == 1 ? "ontem" : $"há {d} dias"; }
        // From 7 days on, the local calendar date is shown, formatted with the invariant culture
        // so the pattern stays dd/MM/yyyy.
        return when.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Janela em que um aparelho ativo, visto por último, ainda conta como "online".</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
}

using BribeTo.AI;
using BribeTo.Domain;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

/// <summary>
/// Um alerta sobre o provedor de IA detectado pela auditoria (<see cref="LogStore"/>): falha de
/// crédito/chave, limite de uso, indisponibilidade, modelo inválido ou busca na web sem acesso —
/// cada um com o link/ação cabível.
/// </summary>
public sealed record ProviderAlert(
    string Title,
    string Message,
    ProviderAlertCategory Category,
    string Key,
    string? ActionUrl = null,
    string? ActionLabel = null,
    bool OpenProvidersScreen = false);

public enum ProviderAlertCategory
{
    Credential,
    Quota,
    Overload,
    Model,
    Request,
    Content,
    Generic,
}

/// <summary>
/// Persiste a suspensão ("mais tarde") dos alertas de provedor por CHAVE do tipo.
/// </summary>
public interface IAlertSnoozeStore
{
    /// <summary>Instante até o qual o alerta de <paramref name="key"/> está suspenso, ou null
    /// quando não está.</summary>
    DateTimeOffset? SnoozedUntil(string key);

    void Snooze(string key, DateTimeOffset until);
}

/// <summary>Guarda a suspensão no <see cref="SettingsStore"/>, sob "alert_snooze:" + chave.</summary>
public sealed class SettingsAlertSnoozeStore : IAlertSnoozeStore
{
    private const string Prefix = "alert_snooze:";
    private readonly SettingsStore _settings;

    public SettingsAlertSnoozeStore(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public DateTimeOffset? SnoozedUntil(string key)
    {
        var raw = _settings.Get(Prefix + key);
        // RoundtripKind with the "O" format written by Snooze keeps the offset exact, so the
        // stored instant compares correctly after reloading.
        return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var until) ? until : null;
    }

    public void Snooze(string key, DateTimeOffset until) =>
        _settings.Set(Prefix + key, until.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
}

/// <summary>
/// Classifica as entradas de auditoria do provedor em alertas acionáveis, com Title/Message
/// voltados ao usuário leigo e, quando cabível, o link de cobrança/conta ou a tela de provedores.
/// </summary>
public sealed class ProviderAlertService
{
    private readonly LogStore _logs;
    private readonly IAlertSnoozeStore? _snooze;
    private readonly Func<DateTimeOffset> _now;
    // High-water id of the last poll: we never re-alert the same log row across snooze/dismiss
    // cycles — a fresh failure appears as a new row, which is the point.
    private long _lastSeenId;

    public ProviderAlertService(LogStore logs, IAlertSnoozeStore? snooze = null, Func<DateTimeOffset>? now = null)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _snooze = snooze;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Starting at the current maximum id means failures logged before this service existed
        // never raise alerts.
        _lastSeenId = logs.MaxId();
    }

    /// <summary>
    /// Alertas novos desde a última consulta, descartando os que estão suspensos.
    /// </summary>
    public IReadOnlyList<ProviderAlert> PollNew()
    {
        var fresh = new List<ProviderAlert>();
        foreach (var entry in _logs.AlertableSince(_lastSeenId))
        {
            // The high-water mark advances even for entries that produce no alert or are snoozed,
            // so those rows are never re-examined.
            _lastSeenId = Math.Max(_lastSeenId, entry.Id);
            var alert = Classify(entry);
            // Snoozing is by alert key (category plus provider), so one snooze silences every
            // later row of that kind until it expires.
            if (alert is not null && !IsSnoozed(alert.Key))
                fresh.Add(alert);
        }
        return fresh;
    }

    private bool IsSnoozed(string key) =>
        _snooze?.SnoozedUntil(key) is { } until && until > _now();

    public static ProviderAlert? Classify(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Without a provider name the text uses a generic label, and the key falls back to a
        // shared bucket so those alerts snooze together.
        var provider = string.IsNullOrWhiteSpace(entry.Provider) ? "provedor de IA" : entry.Provider!;
        var key = string.IsNullOrWhiteSpace(entry.Provider) ? "geral" : entry.Provider!;

        // Busca na web indisponível: a verificação não achou fontes — aponta onde ativar a busca.
        if (string.Equals(entry.Action, "busca_web_indisponivel", StringComparison.Ordinal))
            return new ProviderAlert(
                $"Ative a busca na web do {provider}",
                "A verificação de conformidade não encontrou fontes na web. Em muitos provedores é preciso ATIVAR a busca na sua conta (ex.: Console do Claude → Privacidade). Sem isso, o agente segue normalmente, mas a conformidade fica SEM links (marcada como \"a verificar\"). Ative para embasar com fontes reais.",
                ProviderAlertCategory.Generic,
                Key: "WebSearch:" + key,
                ActionUrl: WebSearchSetupUrl(entry.Provider),
                ActionLabel: $"Ativar a busca no {provider}");

        if (string.Equals(entry.Action, "geracao_truncada", StringComparison.Ordinal))
            return new ProviderAlert("Documento excedeu o limite de tokens", DocumentGenerationException.Truncated().Message,
                ProviderAlertCategory.Generic, Key: "Truncated:" + key,
                ActionLabel: "Abrir Provedores de IA", OpenProvidersScreen: true);

        // Detail is preferred over Message as the text the fault classifier inspects.
        var text = entry.Detail ?? entry.Message ?? string.Empty;
        var fault = ProviderErrors.Classify(entry.StatusCode, text);

        return fault switch
        {
            ProviderFault.Credential => new ProviderAlert(
                $"Credencial do {provider} recusada", $"A chave de API do {provider} é inválida ou expirou. Atualize-a na tela Provedores de IA.",
                ProviderAlertCategory.Credential, Key: "Credential:" + key,
                ActionLabel: "Abrir Provedores de IA", OpenProvidersScreen: true),

            ProviderFault.Quota => new ProviderAlert(
                $"Limite de uso do {provider}", $"O {provider} recusou por limite/cota/saldo. Compre créditos ou revise seu plano; os trabalhos retomam sozinhos quando o provedor liberar.",
                ProviderAlertCategory.Quota, Key: "Quota:" + key,
                ActionUrl: BillingUrl(entry.Provider), ActionLabel: $"Abrir cobrança do {provider}"),

            ProviderFault.Overload => new ProviderAlert(
                $"{provider} indisponível", $"O {provider} está sobrecarregado ou fora do ar no momento. O sistema tentará novamente automaticamente.",
                ProviderAlertCategory.Overload, Key: "Overload:" + key),

            ProviderFault.Model => new ProviderAlert(
                $"Modelo do {provider} indisponível", $"O modelo selecionado do {provider} não existe ou você não tem acesso a ele. Escolha outro modelo na tela Provedores de IA.",
                ProviderAlertCategory.Model, Key: "Model:" + key,
                ActionLabel: "Abrir Provedores de IA", OpenProvidersScreen: true),

            ProviderFault.Request => new ProviderAlert(
                $"Material grande demais para o {provider}", "O conteúdo enviado excede a janela de contexto do modelo. Reduza o material do rascunho ou escolha um modelo com contexto maior em Provedores de IA.",
                ProviderAlertCategory.Request, Key: "Request:" + key,
                ActionLabel: "Abrir Provedores de IA", OpenProvidersScreen: true),

            ProviderFault.Content => new ProviderAlert(
                $"{provider} recusou por política de conteúdo", $"O {provider} recusou gerar este documento por política de conteúdo/segurança. Revise o material do rascunho e tente de novo.",
                ProviderAlertCategory.Content, Key: "Content:" + key),

            _ when entry.StatusCode is null && !string.IsNullOrWhiteSpace(entry.Provider) =>
                new ProviderAlert($"Falha no {provider}", string.IsNullOrWhiteSpace(entry.Message) ? "Falha ao chamar o provedor." : entry.Message!,
                    ProviderAlertCategory.Generic, Key: "Generic:" + key),

            _ => null,
        };
    }

    /// <summary>
    /// Unknown providers get no link, leaving ActionUrl null on the quota alert.
    /// </summary>
    public static string? BillingUrl(string? provider) => provider switch
    {
        "Claude" => "https://console.anthropic.com/settings/billing",
        "OpenAI" => "https://platform.openai.com/settings/organization/billing",
        "Gemini" => "https://aistudio.google.com/app/billing",
        _ => null,
    };

    /// <summary>
    /// Link de ATIVAÇÃO da busca na web de cada provedor, ou null para um provedor desconhecido.
    /// </summary>
    public static string? WebSearchSetupUrl(string? provider) => provider switch
    {
        "Claude" => "https://console.anthropic.com/settings/privacy",
        "OpenAI" => "https://platform.openai.com/docs/guides/tools-web-search",
        "Gemini" => "https://ai.google.dev/gemini-api/docs/grounding",
        _ => null,
    };
}

using System.Linq;
using BribeTo.Domain.Logging;

namespace BribeTo.Presentation;

/// <summary>
/// Uma linha já formatada da tabela de logs da tela de Logs:
/// vinda de <see cref="LogEntry"/>, mas pronta pra exibir — data formatada, níveis em português,
/// metadados costurados em legendas legíveis.
///
/// Extraída de <see cref="LogsViewModel"/> pra poder ser exercida por teste de unidade sem
/// depender do pipeline WPF (mesmo critério de <see cref="RemoteAccessStatus"/>): a formatação
/// de tela é uma regra pura e mora aqui.
/// </summary>
public sealed record LogRow(
    string Time,
    string Level,
    string Source,
    string Message,
    string Metrics,
    string Detail,
    bool IsError,
    bool IsWarning)
{
    /// <summary>Há detalhes expansíveis pra esta linha? (Alguns POSTs de IA mandam o prompt inteiro e a resposta inteira no <see cref="LogEntry.Detail"/>.)</summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// Builds a display row from a log entry. Provider, model and action that are null or
    /// whitespace are dropped, so an entry with only a model gets Source "model" with no stray
    /// separators.
    /// </summary>
    public static LogRow From(LogEntry e)
    {
        // metadados costurados em legendas legíveis: "provider · model · action" e "120 ms · HTTP 200 · 730 tokens".
        var parts = new[] { e.Provider, e.Model, e.Action }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        // Only metrics that are present are joined. For example, latency 120 and tokens 730
        // without a status give "120 ms · 730 tokens", and none at all gives an empty string.
        var numeric = new System.Collections.Generic.List<string>();
        if (e.LatencyMs   is { } ms)     numeric.Add($"{ms} ms");
        if (e.StatusCode  is { } status) numeric.Add($"HTTP {status}");
        if (e.TotalTokens is { } tokens) numeric.Add($"{tokens} tokens");

        // Converted to local time before formatting, so the table shows the user's clock rather
        // than the stored offset.
        var time  = e.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss",
                        System.Globalization.CultureInfo.CurrentCulture);
        // Any level other than Error and Warning, including values added later, is shown as
        // "Informação".
        var level = e.Level switch
        {
            LogLevel.Error   => "Erro",
            LogLevel.Warning => "Aviso",
            _                => "Informação",
        };

        return new LogRow(
            Time: time,
            Level: level,
            Source: string.Join(" · ", parts),
            Message: e.Message,
            Metrics: string.Join(" · ", numeric),
            Detail: e.Detail,
            IsError: e.Level == LogLevel.Error,
            IsWarning: e.Level == LogLevel.Warning);
    }
}

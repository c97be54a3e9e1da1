using System.Diagnostics;
using BribeTo.Domain;
using BribeTo.Domain.AI;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Logging;

namespace BribeTo.AI;

/// <summary>
/// Decorator que registra, no <see cref="IAppLogger"/>, cada chamada dos provedores feita pelo app
/// (listar modelos / gerar) com sucesso — inclusive os tokens reais — e as falhas com o status HTTP, para a
/// tela de logs poder mostrar "houve um gasto aqui" e "o que deu errado". Fica de fora do núcleo
/// de domínio/resiliência: quem compõe o serviço em produção envolve o provedor (de preferência sob o decorator de
/// resiliência, para o log ver o resultado final depois das tentativas).
///
/// Privacidade: registra só o que já é metadado/texto de resposta — provedor, modelo, ação, latência, status HTTP
/// (tratado por <see cref="ProviderErrors"/>), uso de tokens da resposta e um trecho truncado do texto gerado
/// (esse texto já foi gerado com o documento do usuário de qualquer forma — o log não adiciona dado novo). A chave
/// de API nunca entra.
/// </summary>
public sealed class LoggingAIProvider : IAIProvider
{
    private const int MaxReturnPreview = 2000;

    private readonly IAIProvider _inner;
    private readonly IAppLogger _logger;
    private readonly IClock _clock;

    public LoggingAIProvider(IAIProvider inner, IAppLogger logger, IClock? clock = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? new SystemClock();
    }

    public AIProviderType Type => _inner.Type;

    public ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selectedModel = null)
        => _inner.Capabilities(models, selectedModel);

    public async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            var models = await _inner.ListModelsAsync(apiKey, cancellationToken).ConfigureAwait(false);
            // Logged only after the inner call returns, so a failed listing never produces an Info
            // entry; the count is read from the returned list.
            _logger.Log(Success("list_models", model: null, started, message: $"{models.Count} modelo(s) listado(s)."));
            return models;
        }
        catch (Exception ex)
        {
            _logger.Log(Failure("list_models", model: null, started, ex));
            // Rethrow keeps the original exception and stack; logging must never swallow a
            // provider failure.
            throw;
        }
    }

    public async Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        var model = request?.Model;
        // A blank or missing Purpose falls back to "generate", so the action column is never
        // empty; a null request still reaches the inner provider below, which decides how to fail.
        var action = string.IsNullOrWhiteSpace(request?.Purpose) ? "generate" : request!.Purpose!;
        try
        {
            // When this decorator wraps the resilient one, a single entry covers all retry
            // attempts and the latency includes their backoff.
            var result = await _inner.GenerateAsync(apiKey, request!, cancellationToken).ConfigureAwait(false);
            // Usage comes from the response, so the logged tokens are the real spend; the text
            // preview is capped by MaxReturnPreview.
            _logger.Log(Success(action, model, started, message: "Geração concluída.", detail: Preview(result.Text), usage: result.Usage));
            return result;
        }
        catch (Exception ex)
        {
            _logger.Log(Failure(action, model, started, ex));
            throw;
        }
    }

    private LogEntry Success(string action, string? model, long started, string message, string? detail = null, TokenUsage? usage = null)
        => new()
        {
            Timestamp = _clock.UtcNow,
            Level = LogLevel.Info,
            Provider = Type.ToString(),
            Model = model,
            Action = action,
            LatencyMs = ElapsedMs(started),
            PromptTokens = usage?.PromptTokens,
            CompletionTokens = usage?.CompletionTokens,
            TotalTokens = usage?.EffectiveTotal,
            CacheReadTokens = usage is { CacheReadTokens: > 0 } ? usage.CacheReadTokens : null,
            CacheWriteTokens = usage is { CacheWriteTokens: > 0 } ? usage.CacheWriteTokens : null,
            ReasoningTokens = usage is { ReasoningTokens: > 0 } ? usage.ReasoningTokens : null,
            Message = message,
            Detail = detail
        };

    private LogEntry Failure(string action, string? model, long started, Exception ex)
        => new()
        {
            Timestamp = _clock.UtcNow,
            Level = LogLevel.Error,
            Provider = Type.ToString(),
            Model = model,
            Action = action,
            LatencyMs = ElapsedMs(started),
            StatusCode = StatusOf(ex),
            Message = DescribeError(ex),
            Detail = ex.ToString()
        };

    /// <summary>
    /// Measured with Stopwatch timestamps rather than the injected clock, so latency does not
    /// depend on wall-clock changes; fractions of a millisecond are truncated.
    /// </summary>
    private static long ElapsedMs(long stampStarted) => (long)Stopwatch.GetElapsedTime(stampStarted).TotalMilliseconds;

    private static int? StatusOf(Exception ex) => ProviderErrors.StatusCodeOf(ex);

    private static string DescribeError(Exception ex) => ProviderErrors.Describe(ex);

    /// <summary>
    /// A 5000-character answer is logged as its first 2000 characters plus the truncation marker;
    /// text of exactly 2000 characters is kept whole.
    /// </summary>
    private static string Preview(string text) =>
        text.Length <= MaxReturnPreview ? text : text[..MaxReturnPreview] + "… (truncado)";
}

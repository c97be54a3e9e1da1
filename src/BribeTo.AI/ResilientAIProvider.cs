using System.Net;
using System.Net.Http;
using BribeTo.Core.Resilience;
using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI;

/// <summary>
/// Decorator que envolve um <see cref="IAIProvider"/> e aplica os padrões de resiliência:
/// retry com backoff+jitter e circuit breaker por provedor. Na geração, primeiro consulta o breaker (circuito
/// aberto falha rápido com <see cref="CircuitOpenException"/>), faz a(s) tentativa(s) com o <see cref="RetryExecutor"/>
/// e reporta o resultado ao breaker (só conta como falha transiente; 4xx definitivo ou entrada inválida não
/// derruba o circuito). A fila de geração fica responsável pelo checkpoint; aqui é o ajuste fino da chamada HTTP.
/// </summary>
public sealed class ResilientAIProvider : IAIProvider
{
    private readonly IAIProvider _inner;
    private readonly RetryExecutor _retry;
    private readonly CircuitBreaker _breaker;

    public ResilientAIProvider(IAIProvider inner, RetryExecutor retry, CircuitBreaker breaker)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(retry);
        ArgumentNullException.ThrowIfNull(breaker);
        _inner = inner;
        _retry = retry;
        _breaker = breaker;
    }

    public AIProviderType Type => _inner.Type;

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default) =>
        _inner.ListModelsAsync(apiKey, cancellationToken);

    public ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selectedModel = null) =>
        _inner.Capabilities(models, selectedModel);

    public async Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken = default)
    {
        // Checked before any attempt, so an open circuit fails fast without calling the provider
        // or using the retry executor.
        if (!_breaker.CanExecute())
        {
            throw new CircuitOpenException(_inner.Type);
        }

        try
        {
            var result = await _retry.ExecuteAsync(
                ct => _inner.GenerateAsync(apiKey, request, ct),
                IsTransient,
                cancellationToken).ConfigureAwait(false);
            // Recorded once per call after retries, so a success that follows failed attempts
            // still counts only as success.
            _breaker.RecordSuccess();
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // cancelado pelo usuário: não é falha do provedor — não derruba o circuito.
        }
        catch (Exception ex)
        {
            // Only transient errors open the circuit; definitive 4xx responses and invalid input
            // leave it untouched.
            if (IsTransient(ex))
            {
                _breaker.RecordFailure();
            }

            throw;
        }
    }

    private static bool IsTransient(Exception ex)
    {
        return ex switch
        {
            HttpRequestException hre => hre.StatusCode is null
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests
                || (int)hre.StatusCode >= 500,
            IOException or TimeoutException or TaskCanceledException => true,
            _ => false
        };
    }
}

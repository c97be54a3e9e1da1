using System.Net.Http;
using BribeTo.AI.Providers;
using BribeTo.Core.Resilience;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

namespace BribeTo.AI;

/// <summary>
/// Fábrica dos provedores embutidos, cada um composto na ordem
/// <c>resiliência → circuito → log</c> (de dentro para fora). Um <see cref="HttpClient"/> compartilhado
/// concentra o pool de conexões de todos eles.
/// </summary>
public sealed class AIProviderRegistry
{
    /// <summary>
    /// Timeout de cada tentativa utilizado quando o chamador não fornece uma política específica —
    /// apenas como rede de segurança contra uma resposta que nunca chega.
    /// </summary>
    public static readonly TimeSpan PerAttemptCeiling = TimeSpan.FromMinutes(30);

    private readonly IReadOnlyDictionary<AIProviderType, IAIProvider> _providers;

    public AIProviderRegistry(HttpClient http, IClock clock, ResilienceOptions? resilience = null, IAppLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(clock);

        // A cancelação efetiva é feita por chamada (CancelAfter em StreamSseAsync/GetJsonAsync sobre
        // um CTS ligado); desliga-se o timeout total do HttpClient, que passaria a cobrar também o
        // dreno do stream da resposta.
        try { http.Timeout = System.Threading.Timeout.InfiniteTimeSpan; } catch (InvalidOperationException) { }

        // When no options are given, only a per-attempt timeout of 30 minutes is set; every other
        // retry setting keeps its ResilienceOptions default.
        var options = resilience ?? new ResilienceOptions { PerAttemptTimeout = PerAttemptCeiling };
        var retry = new RetryExecutor(options);

        // Every provider gets its own CircuitBreaker but shares the same RetryExecutor, so
        // failures from one service never open another service's circuit.
        IAIProvider Build(IAIProvider inner)
        {
            IAIProvider decorated = new ResilientAIProvider(inner, retry, new CircuitBreaker(clock));
            // Logging is the outermost layer, so each logged call covers all retries and any
            // breaker rejection, not just one attempt.
            return logger is null ? decorated : new LoggingAIProvider(decorated, logger, clock);
        }

        _providers = new Dictionary<AIProviderType, IAIProvider>
        {
            [AIProviderType.Claude] = Build(new ClaudeProvider(http)),
            [AIProviderType.OpenAI] = Build(new OpenAIProvider(http)),
            [AIProviderType.Gemini] = Build(new GeminiProvider(http)),
        };
    }

    /// <summary>
    /// Throws KeyNotFoundException for a type that is not registered; use TryGet when the type may
    /// be missing.
    /// </summary>
    public IAIProvider Get(AIProviderType type) => _providers[type];

    public bool TryGet(AIProviderType type, out IAIProvider? provider) => _providers.TryGetValue(type, out provider);

    /// <summary>
    /// Meant to be created once and passed to the constructor, because the registry turns off its
    /// Timeout and every provider shares its connection pool.
    /// </summary>
    public static HttpClient CreateSharedHttpClient()
    {
        var sockets = new SocketsHttpHandler
        {
            // renova as conexões do pool periodicamente
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // BRIBETO_AI_BASE_URL aponta todas as chamadas dos provedores para outro servidor
        // (esquema, host e porta trocados; caminho e query mantidos).
        var baseUrl = Environment.GetEnvironmentVariable("BRIBETO_AI_BASE_URL");
        return string.IsNullOrWhiteSpace(baseUrl)
            ? new HttpClient(sockets)
            : new HttpClient(new RebaseHandler(new Uri(baseUrl)) { InnerHandler = sockets });
    }

    private sealed class RebaseHandler(Uri baseUri) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!)
            {
                Scheme = baseUri.Scheme, Host = baseUri.Host, Port = baseUri.Port,
            }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}

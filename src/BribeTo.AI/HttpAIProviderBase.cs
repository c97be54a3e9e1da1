using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI;

/// <summary>
/// Base dos provedores reais: um <see cref="HttpClient"/> compartilhado (pool de conexões), leitura
/// incremental da resposta (SSE nos streams), requisições canceláveis ponta a ponta e erros traduzidos
/// em exceções com mensagem acionável.
/// </summary>
public abstract class HttpAIProviderBase : IAIProvider
{
    /// <summary>
    /// Null properties are left out of request bodies, so optional parameters that were not set are
    /// never sent to the service.
    /// </summary>
    private static readonly JsonSerializerOptions BodyJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Teto total de uma <i>resposta</i> — cabeçalhos e corpo inteiro.</summary>
    protected static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(100);

    // A única duração que corta um stream é a do silêncio entre uma linha e outra do corpo.
    protected static readonly TimeSpan StreamIdleTimeout = TimeSpan.FromMinutes(2);

    protected HttpAIProviderBase(HttpClient http) => Http = http ?? throw new ArgumentNullException(nameof(http));

    protected HttpClient Http { get; }

    public abstract AIProviderType Type { get; }

    public abstract Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default);

    public abstract ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selectedModel = null);

    public abstract Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken = default);

    // ----------------------------------------------------------------- helpers para os provedores

    protected static int ReadInt(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : 0;

    /// <summary>Lê <c>parent.obj.property</c> com tolerância a ausência (ex.: <c>usage.completion_tokens_details.reasoning_tokens</c>).</summary>
    protected static int ReadIntNested(JsonElement parent, string obj, string property) =>
        parent.TryGetProperty(obj, out var nested) && nested.ValueKind == JsonValueKind.Object ? ReadInt(nested, property) : 0;

    /// <summary>Adiciona uma fonte se a URL for utilizável (os provedores devolvem metadados crus).</summary>
    protected static void AddSource(List<SourceCitation> sources, string? url, string? title)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        // When the title is blank the URL is used as the title, so every citation has something to
        // show.
        sources.Add(new SourceCitation(string.IsNullOrWhiteSpace(title) ? url : title, url));
    }

    /// <summary>Remove URLs repetidas, preservando a ordem de chegada.</summary>
    protected static IReadOnlyList<SourceCitation>? DedupSources(List<SourceCitation> sources)
    {
        // URLs are compared without regard to case, so two URLs that differ only in case count as
        // one source and the first one wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<SourceCitation>();
        foreach (var source in sources)
        {
            if (seen.Add(source.Url))
            {
                unique.Add(source);
            }
        }
        // Returns null instead of an empty list, so a result with no usable sources has Sources
        // left null.
        return unique.Count > 0 ? unique : null;
    }

    protected static StringContent JsonBody(object value) =>
        new(JsonSerializer.Serialize(value, BodyJsonOptions), Encoding.UTF8, "application/json");

    /// <summary>Parâmetro escalar do <see cref="GenerationRequest"/>, quando presente e preenchido.</summary>
    protected static string? Param(GenerationRequest request, string key) =>
        request.Parameters is not null && request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Envia uma requisição com o timeout total de uma resposta (100s, cabeçalhos e corpo) e cancelação
    /// do chamador, e desserializa o corpo. Códigos de erro viram
    /// <see cref="System.Net.Http.HttpRequestException"/> com o corpo do erro — uma resposta lenta demais
    /// vira <see cref="System.TimeoutException"/> (retentável, como erro do próprio serviço).
    /// </summary>
    protected async Task<JsonDocument> GetJsonAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // O timeout total do HttpClient não se aplica mais (o registro passa infinito): é este CTS ligado
        // que rege a chamada inteira — cabeçalhos e corpo —, e o estouro dele vira o TimeoutException
        // retentável.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(RequestTimeout);

        try
        {
            using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadErrorBodyAsync(response, cts.Token).ConfigureAwait(false);
                throw new HttpRequestException(
                    $"O provedor respondeu {(int)response.StatusCode} ({response.ReasonPhrase})" + (detail.Length > 0 ? ": " + detail : "."),
                    null,
                    response.StatusCode);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // The 100-second limit covers reading and parsing the whole body, not only waiting for
            // the headers.
            return await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"O provedor não respondeu em {RequestTimeout.TotalSeconds:0}s.");
        }
    }

    /// <summary>
    /// Envia uma requisição esperando apenas os cabeçalhos e lê o corpo como eventos SSE
    /// (<c>data: ...</c>) até o fim, com um timeout de <see cref="StreamIdleTimeout"/> entre uma linha e
    /// outra, sem limite fixo de duração total: cada linha lida reagenda esse prazo, e, se nenhuma chegar
    /// por tempo maior, é emitido <see cref="TimeoutException"/> (retentável). Os payloads são entregues
    /// em ordem a <paramref name="onData"/> (a extração varia por provedor); erros HTTP viram
    /// <see cref="HttpRequestException"/> com o corpo do erro, e um evento mal formado é ignorado.
    /// </summary>
    protected async Task StreamSseAsync(HttpRequestMessage request, Action<string> onData, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(onData);

        // Cada leitura de linha reagenda este timeout de silêncio, de modo que uma geração longa,
        // contanto que continue emitindo tokens, nunca estoura.
        using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This token also covers the wait for the response headers, so the first reply must also
        // arrive within the idle window.
        idleCts.CancelAfter(StreamIdleTimeout);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idleCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (idleCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"O provedor não respondeu em {StreamIdleTimeout.TotalSeconds:0}s.");
        }
        using (response)
        {
            try
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read with the caller's token, not the idle token, so the
                    // idle timer no longer limits it.
                    var detail = await ReadErrorBodyAsync(response, cancellationToken).ConfigureAwait(false);
                    throw new HttpRequestException(
                        $"O provedor respondeu {(int)response.StatusCode} ({response.ReasonPhrase})" + (detail.Length > 0 ? ": " + detail : "."),
                        null,
                        response.StatusCode);
                }

                await using var stream = await response.Content.ReadAsStreamAsync(idleCts.Token).ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                while (true)
                {
                    var line = await reader.ReadLineAsync(idleCts.Token).ConfigureAwait(false);

                    if (line is null)
                    {
                        break; // fim do stream
                    }

                    // Rescheduled for any line, including blank lines and comment lines, so
                    // keep-alive comments alone keep the stream open.
                    idleCts.CancelAfter(StreamIdleTimeout); // houve atividade: reagenda o prazo de silêncio

                    // Only "data:" lines are passed on; "event:" and "id:" lines are dropped, so a
                    // multi-line event reaches onData one line at a time.
                    if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        continue; // linha em branco (separador), comentário (": ...") ou campo SSE de outro tipo
                    }

                    var payload = line["data:".Length..].TrimStart();
                    if (payload.Length == 0 || payload == "[DONE]")
                    {
                        // The check runs after TrimStart, so "data: [DONE]" and "data:[DONE]" are
                        // both skipped.
                        continue; // OpenAI encerra o stream com data: [DONE]
                    }

                    try
                    {
                        onData(payload);
                    }
                    catch (JsonException)
                    {
                        // evento mal formado/incompleto: ignora e segue para o próximo.
                    }
                }
            }
            catch (OperationCanceledException) when (idleCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"O stream do provedor ficou parado por mais de {StreamIdleTimeout.TotalSeconds:0}s.");
            }
        }
    }

    private static async Task<string> ReadErrorBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
            // Cut to 500 characters so a large HTML error page does not flood the exception
            // message.
            return body.Length > 500 ? body[..500] + "…" : body;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Leitura do corpo do erro é best-effort — exceto se a falha for da CANCELAÇÃO do chamador,
            // que não pode ser engolida (o chamador precisa ver a operação cancelada).
            return string.Empty;
        }
    }

    /// <summary>Monta a fotografia de capabilities a partir do que a listagem de modelos revelou.</summary>
    protected static ProviderCapabilitySnapshot BuildCapabilities(
        AIProviderType type,
        IReadOnlyList<ModelInfo> models,
        string? defaultModel,
        HashSet<string> supportedParameters,
        Dictionary<string, IReadOnlyList<string>> allowedValues,
        Dictionary<string, string>? defaultValues = null)
    {
        var available = models.Select(m => m.Id).ToList();
        // If no default is given, the first listed model is used; with an empty list the chosen
        // model is null.
        var chosen = defaultModel ?? (available.Count > 0 ? available[0] : null);
        return new ProviderCapabilitySnapshot(type, available, chosen, supportedParameters, allowedValues, defaultValues);
    }

    /// <summary>
    /// Escolhe o modelo de maior pontuação entre os disponíveis; empates ficam com o primeiro na ordem
    /// de chegada da listagem do provedor.
    /// </summary>
    protected static string? PickByScore(IReadOnlyList<ModelInfo> models, Func<string, long> score)
    {
        string? best = null;
        // The best is null check keeps the first model even when its score is long.MinValue; using
        // > means a later model with an equal score never replaces it.
        long bestScore = long.MinValue;
        foreach (var model in models)
        {
            var s = score(model.Id);
            if (best is null || s > bestScore)
            {
                best = model.Id;
                bestScore = s;
            }
        }
        return best;
    }

    /// <summary>Extrai (maior, menor) versão a partir dos dígitos do id do modelo (ex.: "gemini-2.5-flash" → 2.5).</summary>
    protected static (int Major, int Minor) VersionOf(string id)
    {
        int major = 0, minor = 0, part = 0, i = 0;
        // Only the first two runs of digits are read: "gpt-4o-2024" gives (4, 0) and
        // "claude-3-5-sonnet" gives (3, 5). Any third number is ignored.
        while (i < id.Length && part < 2)
        {
            if (char.IsDigit(id[i]))
            {
                var start = i;
                while (i < id.Length && char.IsDigit(id[i]))
                {
                    i++;
                }
                // A run of digits longer than an int can hold makes this throw OverflowException.
                var value = int.Parse(id[start..i], CultureInfo.InvariantCulture);
                if (part == 0)
                {
                    major = value;
                }
                else
                {
                    minor = value;
                }
                part++;
            }
            else
            {
                i++;
            }
        }
        return (major, minor);
    }

    /// <summary>
    /// Estado incremental de um stream: o texto acumulado, o uso de tokens informado pelo provedor e se
    /// a geração terminou truncada (<see cref="GenerationResult.Truncated"/>).
    /// </summary>
    protected sealed class StreamAccumulator
    {
        public StringBuilder Text { get; } = new();

        public int InputTokens { get; set; }

        public int OutputTokens { get; set; }

        public int CacheReadTokens { get; set; }

        public int CacheWriteTokens { get; set; }

        public int ReasoningTokens { get; set; }

        public bool Truncated { get; set; }

        public GenerationResult ToResult()
        {
            // If every counter is zero the usage is null, meaning "not reported", instead of a
            // zero TokenUsage.
            TokenUsage? usage = InputTokens > 0 || OutputTokens > 0 || CacheReadTokens > 0 || CacheWriteTokens > 0 || ReasoningTokens > 0
                ? new TokenUsage(
                    InputTokens,
                    OutputTokens,
                    InputTokens + OutputTokens,
                    CacheReadTokens,
                    CacheWriteTokens,
                    ReasoningTokens)
                : null;
            return new GenerationResult(Text.ToString(), usage, Truncated);
        }
    }
}

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI.Providers;

/// <summary>Geração pela Chat Completions API (<c>/v1/chat/completions</c>), que existe desde o
/// lançamento do GPT‑3.5 e é suportada por todos os modelos vigentes — de gpt‑4o a gpt‑5.4. A busca na
/// web é assunto à parte: as gerações que a usam vão pela Responses API (<c>/v1/responses</c>), única
/// que oferece a ferramenta hospedada <c>web_search</c> (ver <see cref="GenerateWithSearchAsync"/>).
/// <para/>
/// Os parâmetros de raciocínio mudaram entre gerações e são separados por modelo em
/// <see cref="IsReasoningModel"/>: nos modelos de raciocínio o caminho é <c>reasoning_effort</c> (e
/// <c>verbosity</c> nos GPT‑5+); nos não-raciocinadores (gpt‑4/gpt‑4o) é <c>temperature</c>.</para></summary>
public sealed class OpenAIProvider : HttpAIProviderBase
{
    private const string ModelsUrl = "https://api.openai.com/v1/models";
    private const string ChatUrl = "https://api.openai.com/v1/chat/completions";
    private const string ResponsesUrl = "https://api.openai.com/v1/responses";

    public OpenAIProvider(HttpClient http) : base(http)
    {
    }

    public override AIProviderType Type => AIProviderType.OpenAI;

    public override async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var doc = await GetJsonAsync(request, cancellationToken).ConfigureAwait(false);
        return ParseModels(doc);
    }

    public override ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selectedModel = null)
    {
        // With no selected model the reference is the first reasoning model in the list, else the
        // first model; an empty list gives null, which IsReasoningModel treats as reasoning.
        var reasoning = IsReasoningModel(selectedModel ?? PickReasoning(models));

        var parameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "max_output_tokens" };
        var options = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (reasoning)
        {
            parameters.Add("reasoning_effort");
            options["reasoning_effort"] = ["minimal", "low", "medium", "high"];
            defaults["reasoning_effort"] = "medium";

            // Uses the same reference model as above; a null or empty id counts as supporting
            // verbosity, so an empty list offers verbosity too.
            if (SupportsVerbosity(selectedModel ?? PickReasoning(models)))
            {
                parameters.Add("verbosity");
                options["verbosity"] = ["low", "medium", "high"];
                defaults["verbosity"] = "medium";
            }
        }
        else
        {
            parameters.Add("temperature");
        }

        // The preferred model is the highest OpenAiAdvancement score, independent of which model
        // is selected.
        var preferred = PickByScore(models, OpenAiAdvancement);
        // The default cap follows the selected model when one is given, otherwise the preferred
        // one, so it never exceeds what that model accepts.
        defaults["max_output_tokens"] = MaxOutputTokens(string.IsNullOrEmpty(selectedModel) ? preferred : selectedModel)
            .ToString(CultureInfo.InvariantCulture);
        return BuildCapabilities(Type, models, preferred, parameters, options, defaults);
    }

    /// <summary>
    /// Score monotônico de "atualidade" do modelo, comparável entre a API inteira: a família
    /// (gpt-6 &gt; gpt-5 &gt; o-série &gt; gpt-4 &gt; gpt-3) manda sobre o
    /// porte (nano &lt; mini &lt; normal), que manda sobre a versão.
    /// </summary>
    private static long OpenAiAdvancement(string id)
    {
        var m = id.ToLowerInvariant();

        // Family outranks everything: the o-series sits at 4, between gpt-5 and gpt-4. Ids
        // matching no family score 0 and rank below gpt-3.
        var family = m.StartsWith("gpt-6", StringComparison.Ordinal) ? 6
            : m.StartsWith("gpt-5", StringComparison.Ordinal) ? 5
            : m.Length >= 2 && m[0] == 'o' && char.IsDigit(m[1]) ? 4
            : m.StartsWith("gpt-4", StringComparison.Ordinal) ? 3
            : m.StartsWith("gpt-3", StringComparison.Ordinal) ? 1
            : 0;
        // "nano" is checked before "mini", so an id containing both counts as nano.
        var tier = m.Contains("nano", StringComparison.Ordinal) ? 0
            : m.Contains("mini", StringComparison.Ordinal) ? 1
            : 2;
        var (major, minor) = VersionOf(m);

        // Each field gets its own decimal band, e.g. gpt-5-mini version 5.0 scores 5*100000000 +
        // 1*1000000 + 5*1000 + 0 = 501005000. A minor of 1000 or more, or a major of 1000 or more,
        // would spill into the band above.
        return family * 100_000_000L + tier * 1_000_000L + major * 1_000L + minor;
    }

    /// <summary>
    /// Modelo de referência para decidir os parâmetros: o primeiro modelo de raciocínio da lista
    /// ou, na falta dele, o primeiro modelo.
    /// </summary>
    private static string? PickReasoning(IReadOnlyList<ModelInfo> models) =>
        models.FirstOrDefault(m => IsReasoningModel(m.Id))?.Id ?? models.FirstOrDefault()?.Id;

    /// <summary>
    /// Distingue modelos de raciocínio (GPT‑5, o‑série) dos de chat (GPT‑4, GPT‑3.5).
    /// Modelos de raciocínio têm restrições que exigem parâmetros diferentes:
    /// <list type="bullet">
    /// <item>GPT‑5/o1/o3/o4 – não aceitam <c>temperature</c>/<c>top_p</c>/<c>logprobs</c>; usam <c>reasoning.effort</c>.</item>
    /// <item>GPT‑4/3.5 – aceitam <c>temperature</c> normalmente; <c>reasoning</c> seria rejeitado com 400.</item>
    /// </list>
    /// </summary>
    private static bool IsReasoningModel(string? id) =>
        string.IsNullOrEmpty(id)
            ? true
            : id.ToLowerInvariant() switch
            {
                { } m when m.StartsWith("gpt-4", StringComparison.Ordinal) ||
                           m.StartsWith("gpt-3", StringComparison.Ordinal) => false,
                { } m when m.StartsWith("gpt-5", StringComparison.Ordinal) ||
                           m.StartsWith("gpt-6", StringComparison.Ordinal) => true,
                { } m when m.Length >= 2 && m[0] == 'o' && char.IsDigit(m[1]) => true, // o1, o3, o4
                _ => false, // sem prefixo de raciocínio = modelo de chat
            };

    /// <summary>
    /// O parâmetro <c>verbosity</c> existe a partir do GPT‑5.
    /// Modelos do o1/o3/o4 não o suportam. Verifica se o modelo tem o prefixo apropriado.
    /// </summary>
    private static bool SupportsVerbosity(string? id)
    {
        // A null or empty id counts as supporting verbosity, matching IsReasoningModel treating a
        // missing id as reasoning.
        var m = id?.ToLowerInvariant() ?? string.Empty;
        return m.Length == 0 ||
               m.StartsWith("gpt-5", StringComparison.Ordinal) ||
               m.StartsWith("gpt-6", StringComparison.Ordinal);
    }

    /// <remarks>
    /// O orçamento de raciocínio (<c>reasoning_effort</c>) consome o <c>max_completion_tokens</c>
    /// antes da resposta visível: sem teto, um texto de várias páginas pode nem começar. O teto por
    /// modelo (<see cref="MaxOutputTokens"/>) segura a geração longa; se mesmo assim o teto cortar a
    /// resposta (<c>finish_reason: "length"</c>), o resultado sai marcado como truncado.
    /// </remarks>
    public override async Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentNullException.ThrowIfNull(request);

        // Web search bypasses the streaming path entirely; images, temperature, reasoning_effort,
        // verbosity and the prompt cache key are not forwarded on that route.
        if (request.WebSearch)
        {
            return await GenerateWithSearchAsync(apiKey, request, cancellationToken).ConfigureAwait(false);
        }

        // The requested budget is clamped to the model's ceiling, e.g. MaxTokens 200000 on gpt-4o
        // becomes 16384.
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["max_completion_tokens"] = Math.Min(request.MaxTokens, MaxOutputTokens(request.Model)),
            ["messages"] = new object[]
            {
                new { role = "system", content = request.SystemPrompt },
                new { role = "user", content = BuildUserContent(request) },
            },
        };

        // Modelos de raciocínio (GPT-5, o-series) rejeitam temperature e top_p.
        // Com reasoning_effort informado, ele vai no lugar de temperature.
        var effort = Param(request, "reasoning_effort");
        // reasoning_effort and temperature are mutually exclusive here: when the effort is
        // present, temperature is dropped even if set.
        if (effort is not null)
            body["reasoning_effort"] = effort;
        else if (request.Temperature is { } t)
            body["temperature"] = t;

        // verbosity é exclusivo dos modelos de raciocínio GPT-5+.
        if (SupportsVerbosity(request.Model) && Param(request, "verbosity") is { } v)
        {
            body["verbosity"] = v;
        }

        // The cache key is sent only when caching is requested and a key exists; an empty key
        // sends nothing.
        if (request.CacheSystemPrompt && !string.IsNullOrEmpty(request.CacheKey))
            body["prompt_cache_key"] = request.CacheKey;

        // O texto chega aos poucos (SSE): a tela do usuário anda enquanto o modelo escreve, em vez de
        // ficar mudo até a resposta inteira estar pronta. O mesmo fluxo traz o uso e o finish_reason,
        // de sorte que o limite de tokens continua valendo – só que de forma progressiva.
        body["stream"] = true;
        // Without include_usage the stream carries no usage object, and the accumulator's token
        // counts stay at their defaults.
        body["stream_options"] = new { include_usage = true };

        using var http = new HttpRequestMessage(HttpMethod.Post, ChatUrl)
        {
            Content = JsonBody(body),
        };
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        var acc = new StreamAccumulator();
        // Each SSE data payload is parsed separately; an error object inside the stream throws
        // from the handler and ends the generation.
        await StreamSseAsync(http, json => HandleOpenAiChunk(json, acc), cancellationToken).ConfigureAwait(false);
        return acc.ToResult();
    }

    /// <summary>Geração com a ferramenta hospedada <c>web_search</c> da Responses API: o modelo pesquisa
    /// por conta própria e as fontes vêm anotadas no texto (<c>url_citation</c>). É a forma oficial de
    /// buscar na web com GPT‑5 (no Chat Completions a busca fica atrás de modelos <c>-search</c>).</summary>
    private async Task<GenerationResult> GenerateWithSearchAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["instructions"] = request.SystemPrompt,
            ["input"] = request.UserContent,
            ["tools"] = new object[] { new { type = "web_search" } },
            ["max_output_tokens"] = Math.Min(request.MaxTokens, MaxOutputTokens(request.Model)),
        };

        using var http = new HttpRequestMessage(HttpMethod.Post, ResponsesUrl) { Content = JsonBody(body) };
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var doc = await GetJsonAsync(http, cancellationToken).ConfigureAwait(false);
        return ParseSearchResponse(doc.RootElement);
    }

    private static GenerationResult ParseSearchResponse(JsonElement root)
    {
        var text = new StringBuilder();
        var sources = new List<SourceCitation>();

        if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in output.EnumerateArray())
            {
                // Only message items carry the answer; other output items, such as the search
                // calls themselves, are skipped.
                if (!item.TryGetProperty("type", out var type) || type.GetString() != "message")
                    continue;
                if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var part in content.EnumerateArray())
                {
                    if (!part.TryGetProperty("type", out var pt) || pt.GetString() != "output_text")
                        continue;

                    // Text from every output_text part across all messages is concatenated in
                    // order, with no separator.
                    if (part.TryGetProperty("text", out var t) && t.GetString() is { } s)
                        text.Append(s);

                    if (!part.TryGetProperty("annotations", out var anns) || anns.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var ann in anns.EnumerateArray())
                    {
                        if (!ann.TryGetProperty("type", out var at) || at.GetString() != "url_citation")
                            continue;
                        // A citation may lack url or title; both are passed through as null and
                        // left to AddSource.
                        AddSource(sources, ReadString(ann, "url"), ReadString(ann, "title"));
                    }
                }
            }
        }

        // Truncation is reported only for an incomplete response cut by max_output_tokens; other
        // incomplete reasons yield truncated = false.
        var truncated = root.TryGetProperty("status", out var st) && st.GetString() == "incomplete"
            && root.TryGetProperty("incomplete_details", out var det)
            && det.TryGetProperty("reason", out var dr) && dr.GetString() == "max_output_tokens";

        TokenUsage? usage = null;
        if (root.TryGetProperty("usage", out var u))
        {
            var input = ReadInt(u, "input_tokens");
            var outputTokens = ReadInt(u, "output_tokens");
            var cached = ReadIntNested(u, "input_tokens_details", "cached_tokens");
            var reasoning = ReadIntNested(u, "output_tokens_details", "reasoning_tokens");
            // Usage stays null when every count is zero or absent. The total is computed locally
            // as input plus output.
            if (input > 0 || outputTokens > 0 || cached > 0 || reasoning > 0)
                usage = new TokenUsage(input, outputTokens, input + outputTokens,
                    cached, CacheWriteTokens: 0, ReasoningTokens: reasoning);
        }

        return new GenerationResult(text.ToString(), usage, truncated, DedupSources(sources));
    }

    /// <summary>Texto de uma propriedade string de um objeto JSON, ou <c>null</c>.</summary>
    private static string? ReadString(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>Acumula um pedaço do fluxo da API (<c>choices[0].delta</c>, e na última mensagem o
    /// <c>usage</c>). Só o conteúdo em texto plano é juntado. Se o modelo parar por <c>length</c>,
    /// marca o resultado como truncado.</summary>
    private static void HandleOpenAiChunk(string json, StreamAccumulator acc)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A payload that is not a JSON object is ignored rather than treated as an error.
        if (root.ValueKind != JsonValueKind.Object)
            return;

        // Uma falha depois de a resposta ter começado chega no próprio fluxo.
        if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            throw new HttpRequestException($"Erro do provedor durante o streaming: {err}");

        if (root.TryGetProperty("choices", out var choices)
            && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
        {
            // Only the first choice is read, since a single completion is requested.
            var choice = choices[0];
            if (choice.TryGetProperty("delta", out var delta)
                && delta.TryGetProperty("content", out var content)
                && content.ValueKind == JsonValueKind.String
                && content.GetString() is { } piece)
            {
                acc.Text.Append(piece);
            }

            // Any other finish_reason, or a null one on intermediate chunks, leaves Truncated
            // unchanged, so once set it stays set.
            if (choice.TryGetProperty("finish_reason", out var reason) && reason.GetString() == "length")
                acc.Truncated = true;
        }

        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // Usage arrives once at the end of the stream and overwrites rather than adds.
            acc.InputTokens = ReadInt(usage, "prompt_tokens");
            acc.OutputTokens = ReadInt(usage, "completion_tokens");
            // prompt_tokens_details.cached_tokens funciona igual para gpt-4 e gpt-5
            acc.CacheReadTokens = ReadIntNested(usage, "prompt_tokens_details", "cached_tokens");
            acc.ReasoningTokens = ReadIntNested(usage, "completion_tokens_details", "reasoning_tokens");
        }
    }

    /// <summary>
    /// Teto de tokens de saída por modelo. Modelos de raciocínio (GPT-5, o-series)
    /// recebem até 128K tokens de saída; os demais (gpt-4.1, gpt-4o/gpt-4o-mini,
    /// gpt-4-turbo e gpt-3.5-turbo) até 16K. Enviar um valor maior que o teto do modelo
    /// faz a API rejeitar a requisição (400).
    /// </summary>
    private static int MaxOutputTokens(string? model)
    {
        // A null or unrecognised model gets the smaller 16384 cap, so an unknown id never receives
        // the larger limit.
        var m = model?.ToLowerInvariant() ?? string.Empty;
        // GPT-5 e o-series têm janela de saída de 128K tokens; gpt-4.1/4o/4-turbo e gpt-3.5,
        // de 16K.
        if (m.StartsWith("gpt-5", StringComparison.Ordinal) || m.StartsWith("gpt-6", StringComparison.Ordinal) ||
            (m.Length >= 2 && m[0] == 'o' && char.IsDigit(m[1])))
            return 128_000;
        return 16384;
    }

    /// <summary>Texto puro quando não há imagem; lista de blocos (texto + imagens) quando há.</summary>
    private static object BuildUserContent(GenerationRequest request)
    {
        var images = request.Images;
        // A null or empty image list keeps the plain string content, the shape every chat model
        // accepts.
        if (images is null || images.Count <= 0)
            return request.UserContent;

        var blocks = new List<object>
        {
            new { type = "text", text = request.UserContent },
        };

        foreach (var img in images)
        {
            // Each image is preceded by a text block carrying its name, so the model can tell the
            // images apart.
            blocks.Add(new { type = "text", text = "Imagem: " + img.Name });
            blocks.Add(new
            {
                type = "image_url",
                image_url = new { url = "data:" + img.MediaType + ";base64," + Convert.ToBase64String(img.Data) },
            });
        }

        return blocks;
    }

    internal static List<ModelInfo> ParseModels(JsonDocument doc)
    {
        var models = new List<ModelInfo>();
        var root = doc.RootElement;
        // A response without a data array yields an empty list rather than an error.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return models;

        foreach (var item in data.EnumerateArray())
        {
            // Entries without an id are skipped; the id also serves as the display name.
            var id = item.TryGetProperty("id", out var e) ? e.GetString() : null;
            if (string.IsNullOrEmpty(id))
                continue;
            models.Add(new ModelInfo(id, id));
        }

        return models;
    }
}

/*
 * Talks to the Gemini generative language REST API to list models, report which generation
 * settings each model accepts, and generate text. Generation first builds one shared
 * generationConfig: an output-token cap limited per model, an optional temperature, and either a
 * thinking level or a thinking budget. If web search is requested, it makes a single non-streaming
 * call with the Google Search tool and parses the text and cited sites. Otherwise it streams
 * server-sent events and folds each chunk into a StreamAccumulator. Every request puts the API key
 * in a header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI.Providers;

public sealed class GeminiProvider : HttpAIProviderBase
{
    private const string ModelsUrl = "https://generativelanguage.googleapis.com/v1beta/models";

    /// <summary>
    /// The HttpClient is passed straight to the base class, which the calls below use through
    /// GetJsonAsync and StreamSseAsync.
    /// </summary>
    public GeminiProvider(HttpClient http) : base(http) { }

    public override AIProviderType Type => AIProviderType.Gemini;

    public override async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsUrl);
        request.Headers.Add("x-goog-api-key", apiKey); // a chave vai no header, nunca na URL

        using var json = await GetJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // ParseModels drops entries without a name and any entry whose method list lacks
        // generateContent.
        return ParseModels(json);
    }

    public override ProviderCapabilitySnapshot Capabilities(
        IReadOnlyList<ModelInfo> models, string? selectedModel = null)
    {
        // With no selected model, PickGemini3 picks the model family, so the settings shape shown
        // follows the first gemini-3 model in the list, if there is one.
        bool gemini3 = IsGemini3(string.IsNullOrEmpty(selectedModel) ? PickGemini3(models) : selectedModel);

        var exposed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "temperature", "max_output_tokens",
        };
        var choices = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Gemini 3 ids take a named thinking level from a fixed list, defaulting to "high". Other
        // ids instead expose a free thinking_budget with no choices and no default.
        if (gemini3)
        {
            exposed.Add("thinking_level");
            choices["thinking_level"] = new[] { "minimal", "low", "medium", "high" };
            defaults["thinking_level"] = "high";
        }
        else
        {
            exposed.Add("thinking_budget");
        }

        // The suggested model is the one with the highest GeminiAdvancement score. The
        // max_output_tokens default follows the selected model, or this suggestion when none is
        // selected.
        string sugerido = PickByScore(models, GeminiAdvancement);
        defaults["max_output_tokens"] =
            MaxOutputTokens(string.IsNullOrEmpty(selectedModel) ? sugerido : selectedModel)
                .ToString(CultureInfo.InvariantCulture);
        return BuildCapabilities(Type, models, sugerido, exposed, choices, defaults);
    }

    /// <summary>
    /// Builds a sortable score with the version in the high digits and the variant in the low ones.
    /// If VersionOf gives (2, 5) for an id containing "pro", the score is 2*1,000,000 + 5*10,000 +
    /// 2*100 = 2,050,200. The variant adds at most 200, so it cannot overtake a minor version step
    /// of 10,000.
    /// </summary>
    private static long GeminiAdvancement(string id)
    {
        string l = id.ToLowerInvariant();
        (int major, int minor) = VersionOf(l);
        // flash-lite fica atrás do flash da mesma geração. Versão domina a variante.
        int variante = l.Contains("flash-lite", StringComparison.Ordinal) ? 0 : l.Contains("pro", StringComparison.Ordinal) ? 2 : 1;
        return major * 1_000_000L + minor * 10_000L + variante * 100L;
    }

    /// <summary>
    /// Falls back to the first model when no id contains "gemini-3", and to null for an empty list.
    /// IsGemini3 treats null as false.
    /// </summary>
    private static string? PickGemini3(IReadOnlyList<ModelInfo> models)
        => models.FirstOrDefault(m => IsGemini3(m.Id))?.Id ?? models.FirstOrDefault()?.Id;

    private static bool IsGemini3(string? id) => id is not null && id.Contains("gemini-3", StringComparison.OrdinalIgnoreCase);

    public override async Task<GenerationResult> GenerateAsync(
        string apiKey, GenerationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentNullException.ThrowIfNull(request);

        // The model id is escaped because it goes into the URL path. alt=sse asks for the stream
        // as server-sent events.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(request.Model)}:streamGenerateContent?alt=sse";

        // The requested cap is reduced to the model limit. For example, 100000 requested on
        // "gemini-2.0-flash" becomes 8192.
        var generationConfig = new Dictionary<string, object?>
        {
            ["maxOutputTokens"] = Math.Min(request.MaxTokens, MaxOutputTokens(request.Model)),
        };
        if (request.Temperature is { } t) generationConfig["temperature"] = t;

        // thinking varia por geração: Gemini 3 usa thinkingLevel; 2.5 usa thinkingBudget.
        string? level = Param(request, "thinking_level");
        // If both thinking_level and thinking_budget are set, the level wins and the budget is
        // ignored. A budget that is not an integer adds no thinkingConfig at all.
        if (level is not null)
        {
            generationConfig["thinkingConfig"] = new { thinkingLevel = level };
        }
        else if (Param(request, "thinking_budget") is { } budgetRaw && int.TryParse(budgetRaw, out int budget))
        {
            // A faixa de raciocínio varia por variante (Pro tem teto maior). 0 = thinking off.
            if (budget > 0) budget = Math.Min(budget, MaxThinkingBudget(request.Model));
            // At this point a positive budget has been capped: 40000 becomes 32768 on an id
            // containing "pro" and 24576 otherwise. Zero and negative values pass through
            // unchanged.
            generationConfig["thinkingConfig"] = new { thinkingBudget = budget };
        }

        // ── Web • Search: Google Search grounding passa por generateContent, sem streaming ──
        if (request.WebSearch) return await GenerateWithSearchAsync(apiKey, request, generationConfig, cancellationToken).ConfigureAwait(false);

        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = request.SystemPrompt } } },
            contents = new[] { new { role = "user", parts = BuildUserParts(request) } },
            generationConfig,
        };

        using var http = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonBody(body), // disposto junto deste bloco — sem vazar na exceção
        };
        http.Headers.Add("x-goog-api-key", apiKey); // a chave vai no header, nunca na URL
        // The accumulator collects appended text, the truncation flag and the token counts across
        // all chunks. ToResult is read only after the stream ends.
        var acc = new StreamAccumulator();

        await StreamSseAsync(http, json =>
        {
            HandleGeminiChunk(json, acc);
        }, cancellationToken).ConfigureAwait(false);

        return acc.ToResult();
    }

    /// <summary>
    /// Consulta com Google Search habilitado: resposta completa, mais os sites pesquisados como fontes.
    /// </summary>
    private async Task<GenerationResult> GenerateWithSearchAsync(
        string apiKey, GenerationRequest request, Dictionary<string, object?> generationConfig, CancellationToken cancellationToken)
    {
        string url = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(request.Model)}:generateContent";
        // Same payload as the streaming path, plus the google_search tool. It reuses the
        // generationConfig already built by the caller.
        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = request.SystemPrompt } } },
            contents = new[] { new { role = "user", parts = BuildUserParts(request) } },
            generationConfig,
            tools = new object[] { new { google_search = new { } } },
        };

        using var http = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonBody(body),
        };
        http.Headers.Add("x-goog-api-key", apiKey);

        using var json = await GetJsonAsync(http, cancellationToken).ConfigureAwait(false);
        return ParseSearchResponse(json.RootElement);
    }

    /// <summary>
    /// Reads only the first candidate. Text parts are concatenated, and a MAX_TOKENS finish reason
    /// marks the result as truncated.
    /// </summary>
    private static GenerationResult ParseSearchResponse(JsonElement root)
    {
        var text = new StringBuilder();
        var sources = new List<SourceCitation>();
        bool truncated = false;
        TokenUsage? usage = null;

        if (root.TryGetProperty("candidates", out var candidates) &&
            candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
        {
            JsonElement candidate = candidates[0];
            if (candidate.TryGetProperty("content", out JsonElement content)
                && content.TryGetProperty("parts", out JsonElement parts) && parts.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement part in parts.EnumerateArray())
                    if (part.TryGetProperty("text", out JsonElement t) && t.GetString() is { } textPart)
                        text.Append(textPart);
            }
            if (candidate.TryGetProperty("finishReason", out JsonElement fr) && fr.GetString() == "MAX_TOKENS")
                truncated = true;
            // Each grounding chunk with a web object adds its uri and title as a source. Chunks
            // without a web object are skipped, and the list is deduplicated at the end.
            if (candidate.TryGetProperty("groundingMetadata", out JsonElement gm)
                && gm.TryGetProperty("groundingChunks", out JsonElement chunks) && chunks.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement chunk in chunks.EnumerateArray())
                {
                    if (!chunk.TryGetProperty("web", out JsonElement web) || web.ValueKind != JsonValueKind.Object) continue;
                    string? uri = web.TryGetProperty("uri", out JsonElement u) ? u.GetString() : null;
                    string? title = web.TryGetProperty("title", out JsonElement tt) ? tt.GetString() : null;
                    AddSource(sources, uri, title);
                }
            }
        }
        if (root.TryGetProperty("usageMetadata", out JsonElement usageEl) && usageEl.ValueKind == JsonValueKind.Object)
        {
            int prompt = ReadInt(usageEl, "promptTokenCount");
            int outputTokens = ReadInt(usageEl, "candidatesTokenCount");
            int cache = ReadInt(usageEl, "cachedContentTokenCount");
            int reasoning = ReadInt(usageEl, "thoughtsTokenCount");
            // Usage stays null when every count is zero. The total is prompt plus output only, so
            // thought tokens are not counted in it.
            if (prompt > 0 || outputTokens > 0 || cache > 0 || reasoning > 0)
                usage = new TokenUsage(prompt, outputTokens, prompt + outputTokens, cache, 0, reasoning);
        }
        return new GenerationResult(text.ToString(), usage, truncated, DedupSources(sources));
    }

    /// <summary>
    /// Called once per SSE event. Text appends across chunks, while token counts are overwritten,
    /// so the last chunk that carries usageMetadata decides the final numbers.
    /// </summary>
    private static void HandleGeminiChunk(string json, StreamAccumulator acc)
    {
        using JsonDocument chunk = JsonDocument.Parse(json);
        JsonElement root = chunk.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return; // texto deformado / evento inesperado

        // O Gemini pode abortar o stream no meio e devolver o erro como parte do próprio SSE.
        // Sem isso, o stream encerraria em silêncio com resposta vazia. Propaga.
        if (root.TryGetProperty("error", out JsonElement err) && err.ValueKind == JsonValueKind.Object)
            throw new HttpRequestException("Erro do provedor durante o streaming: " + err.ToString());

        // Only the first candidate in each chunk is read. Any others are ignored.
        if (root.TryGetProperty("candidates", out JsonElement candidates)
            && candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
        {
            var candidate = candidates[0];
            if (candidate.TryGetProperty("content", out JsonElement content)
                && content.TryGetProperty("parts", out JsonElement parts)
                && parts.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out JsonElement t) && t.GetString() is { } text)
                        acc.Text.Append(text);
                }
            }

            // Once set, Truncated is never cleared by a later chunk.
            if (candidate.TryGetProperty("finishReason", out JsonElement fr)
                && fr.GetString() == "MAX_TOKENS")
            {
                acc.Truncated = true;
            }
        }

        if (root.TryGetProperty("usageMetadata", out JsonElement usage)
            && usage.ValueKind == JsonValueKind.Object)
        {
            acc.InputTokens = ReadInt(usage, "promptTokenCount");
            acc.OutputTokens = ReadInt(usage, "candidatesTokenCount");
            acc.CacheReadTokens = ReadInt(usage, "cachedContentTokenCount");
            acc.ReasoningTokens = ReadInt(usage, "thoughtsTokenCount");
        }
    }

    // Faixa depende da variante: Pro vai a 32768 de raciocínio, as demais a 24576.
    private static int MaxThinkingBudget(string model)
        => (model?.ToLowerInvariant() ?? string.Empty).Contains("pro", StringComparison.Ordinal) ? 32768 : 24576;

    private static int MaxOutputTokens(string model)
    {
        string l = model?.ToLowerInvariant() ?? string.Empty;
        // "gemini-2.5-flash" and any gemini-3 id get 65536. Anything else, including a null model,
        // gets 8192.
        if (l.Contains("gemini-3", StringComparison.Ordinal) || l.Contains("gemini-2.5", StringComparison.Ordinal)) return 65536;
        return 8192;
    }

    /// <summary>
    /// With no images, the only part is the user text. Otherwise each image is preceded by a text
    /// part naming it, then sent inline as base64 with its media type.
    /// </summary>
    private static object[] BuildUserParts(GenerationRequest request)
    {
        var images = request.Images;
        if (images is null || images.Count == 0) return new object[] { new { text = request.UserContent } };

        var parts = new List<object> { new { text = request.UserContent } };
        foreach (ImageInput image in images)
        {
            parts.Add(new { text = "Imagem: " + image.Name });
            parts.Add(new { inline_data = new { mime_type = image.MediaType, data = Convert.ToBase64String(image.Data) } });
        }
        return parts.ToArray();
    }

    internal static List<ModelInfo> ParseModels(JsonDocument doc)
    {
        var list = new List<ModelInfo>();
        // A reply without a models array yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("models", out JsonElement models) || models.ValueKind != JsonValueKind.Array)
            return list;

        foreach (JsonElement m in models.EnumerateArray())
        {
            string? name = m.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;

            // Só modelos que geram conteúdo
            if (m.TryGetProperty("supportedGenerationMethods", out JsonElement methods)
                && methods.ValueKind == JsonValueKind.Array
                && !methods.EnumerateArray().Any(x => x.GetString() == "generateContent"))
                continue;

            // The API returns names like "models/gemini-2.5-pro", and the prefix is stripped to
            // give the id "gemini-2.5-pro", which GenerateAsync later puts back into the URL.
            string id = name.StartsWith("models/", StringComparison.Ordinal) ? name["models/".Length..] : name;
            // A missing or null displayName falls back to the id.
            string display = m.TryGetProperty("displayName", out var d) ? d.GetString() ?? id : id;
            list.Add(new ModelInfo(id, display));
        }

        return list;
    }
}

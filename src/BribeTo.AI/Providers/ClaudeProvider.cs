/*
 * Adapts the Anthropic Messages API to the shared provider contract built on HttpAIProviderBase.
 * Model listing parses a single JSON reply. GenerateAsync streams server-sent events into a
 * StreamAccumulator through HandleClaudeEvent. When web search is requested, it branches to a
 * non-streaming request whose whole message is parsed at once into text plus cited sources.
 * Substring tests on model ids decide which options are sent: effort with adaptive thinking only
 * for capable models, temperature otherwise, and an output-token ceiling per model family.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI.Providers;

/// <summary>
/// Provedor da API da Anthropic (Claude), via <c>/v1/messages</c> com SSE e
/// <c>/v1/models</c>.
/// </summary>
public sealed class ClaudeProvider : HttpAIProviderBase
{
    private const string ModelsUrl = "https://api.anthropic.com/v1/models";
    private const string MessagesUrl = "https://api.anthropic.com/v1/messages";
    private const string AnthropicVersion = "2023-06-01";

    public ClaudeProvider(HttpClient http) : base(http) { }

    public override AIProviderType Type => AIProviderType.Claude;

    /// <summary>Lista os modelos disponíveis na conta (<c>/v1/models</c>).</summary>
    public override async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(
        string apiKey, CancellationToken cancellationToken = default)
    {
        // A null or empty key is rejected before any request is built.
        ArgumentException.ThrowIfNullOrEmpty(apiKey);

        using HttpRequestMessage request = new(HttpMethod.Get, ModelsUrl);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", AnthropicVersion);

        using JsonDocument doc = await GetJsonAsync(request, cancellationToken).ConfigureAwait(false);
        // A reply without a data array yields an empty list from ParseModels rather than an
        // exception.
        return ParseModels(doc);
    }

    /// <summary>
    /// Derivado da forma da API, sem lista literal de modelos. Claude 3.x/Haiku não aceita
    /// <c>effort</c> — expor o controle produziria erro 400. O padrão é o melhor
    /// modelo disponível em vez de um id possivelmente já fora do catálogo.
    /// </summary>
    public override ProviderCapabilitySnapshot Capabilities(
        IReadOnlyList<ModelInfo> models, string? selectedModel = null)
    {
        // With no selected model, the probe is the first effort-capable model, falling back to the
        // first model in the list; an empty list leaves it null.
        string? probe = string.IsNullOrEmpty(selectedModel) ? PickEffortCapable(models) : selectedModel;
        // A null probe counts as capable, so with no models and no selection the effort control is
        // still offered.
        bool effortCapable = string.IsNullOrEmpty(probe) || IsEffortCapable(probe);

        // max_tokens is accepted for every model, while effort and temperature are mutually
        // exclusive, matching what GenerateAsync sends for the same model.
        HashSet<string> accepted = new(StringComparer.OrdinalIgnoreCase) { "max_tokens" };
        Dictionary<string, IReadOnlyList<string>> values = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> defaults = new(StringComparer.OrdinalIgnoreCase);
        if (effortCapable)
        {
            accepted.Add("effort");
            values["effort"] = new[] { "low", "medium", "high" };
            defaults["effort"] = "medium";
        }
        else
        {
            accepted.Add("temperature");
        }

        // The default model comes from the ClaudeAdvancement scores, but the max_tokens default
        // follows the selected model whenever one is given.
        string modelPick = PickByScore(models, ClaudeAdvancement);
        string limitProbe = string.IsNullOrEmpty(selectedModel) ? modelPick : selectedModel;
        defaults["max_tokens"] = MaxOutputTokens(limitProbe)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        return BuildCapabilities(Type, models, modelPick, accepted, values, defaults);
    }

    /// <summary>
    /// Ranks ids by family first (opus 3, sonnet 2, haiku 1, anything else 0), then by major and
    /// minor version from VersionOf. For example, an opus id whose version reads 4.1 scores 3 *
    /// 1,000,000 + 4 * 1,000 + 1 = 3,004,001.
    /// </summary>
    private static long ClaudeAdvancement(string id)
    {
        string lower = id.ToLowerInvariant();
        int family = lower.Contains("opus", StringComparison.Ordinal) ? 3
            : lower.Contains("sonnet", StringComparison.Ordinal) ? 2
            : lower.Contains("haiku", StringComparison.Ordinal) ? 1 : 0;
        (int major, int minor) = VersionOf(lower);
        return (family * 1_000_000L) + (major * 1_000L) + minor;
    }

    /// <summary>
    /// Used only when no model is selected, and returns null when the list is empty.
    /// </summary>
    private static string? PickEffortCapable(IReadOnlyList<ModelInfo> models)
        => (System.Linq.Enumerable.FirstOrDefault(models, m => IsEffortCapable(m.Id))
            ?? System.Linq.Enumerable.FirstOrDefault(models))?.Id;

    /// <summary>
    /// Claude 3.x e Haiku rejeitam <c>effort</c>; Opus aceita; Sonnet só a partir de 4.6.
    /// </summary>
    private static bool IsEffortCapable(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        string lower = id.ToLowerInvariant();
        // The claude-3 and haiku checks run first, so an id containing both claude-3 and opus is
        // rejected before the opus rule could accept it.
        if (lower.Contains("claude-3", StringComparison.Ordinal)
            || lower.Contains("haiku", StringComparison.Ordinal))
        {
            return false;
        }

        if (lower.Contains("opus", StringComparison.Ordinal)) return true;
        return lower.Contains("sonnet", StringComparison.Ordinal) && SonnetSupportsEffort(lower);
    }

    /// <summary>4.0–4.5 retornam 400 ao receber <c>output_config.effort</c>; 4.6+ aceitam.</summary>
    private static bool SonnetSupportsEffort(string id)
    {
        // Reads the version straight after "sonnet-". For "claude-sonnet-4-6" the tail "4-6"
        // splits into 4 and 6, so it is accepted; "claude-sonnet-4-5" stops at minor 5 and is
        // rejected. Any major of 5 or more passes without looking at a minor, and ids lacking
        // "sonnet-" are rejected.
        int at = id.IndexOf("sonnet-", StringComparison.Ordinal);
        if (at < 0) return false;
        string[] parts = id[(at + 7)..].Split('-');
        if (parts.Length < 1 || !int.TryParse(parts[0], out int major)) return false;
        if (major >= 5) return true;
        return major == 4 && parts.Length >= 2 && int.TryParse(parts[1], out int minor) && minor >= 6;
    }

    public override async Task<GenerationResult> GenerateAsync(
        string apiKey, GenerationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentNullException.ThrowIfNull(request);

        // The search path leaves this method entirely, so the caching, effort and temperature
        // handling below never applies to it.
        if (request.WebSearch)
        {
            return await GenerateWithSearchAsync(apiKey, request, cancellationToken).ConfigureAwait(false);
        }

        // Prompt caching: quando pedido, o prompt de sistema é cacheado (cache_control efêmero).
        Dictionary<string, object?> body = new()
        {
            ["model"] = request.Model,
            ["system"] = request.CacheSystemPrompt
                ? new object[] { new { type = "text", text = request.SystemPrompt, cache_control = new { type = "ephemeral" } } }
                : request.SystemPrompt,
            ["messages"] = new[] { new { role = "user", content = BuildUserContent(request) } },
        };
        // The requested size is clamped to the family ceiling; asking a claude-3-5 model for
        // 100000 tokens sends 8192.
        int cap = MaxOutputTokens(request.Model);
        body["max_tokens"] = Math.Min(request.MaxTokens, cap);
        // Adaptive thinking só é enviado a modelos que aceitam effort (HTTP 400 nos demais).
        bool effortCapable = IsEffortCapable(request.Model);
        // A capable model with no effort parameter gets neither thinking nor temperature. A model
        // that cannot take effort never receives it, even if one was passed.
        string? effort = effortCapable ? Param(request, "effort") : null;
        if (effort is not null)
        {
            body["thinking"] = new { type = "adaptive" };
            // Unrecognised effort strings become medium, while xhigh and max pass through even
            // though Capabilities offers only low, medium and high.
            body["output_config"] = new { effort = NormalizeEffort(effort) };
        }
        else if (!effortCapable && request.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }
        // Only this path streams; the search path sends no stream flag and reads one JSON reply
        // instead.
        body["stream"] = true;

        using HttpRequestMessage http = new(HttpMethod.Post, MessagesUrl) { Content = JsonBody(body) };
        http.Headers.Add("x-api-key", apiKey);
        http.Headers.Add("anthropic-version", AnthropicVersion);

        StreamAccumulator acc = new();
        await StreamSseAsync(http, json => HandleClaudeEvent(json, acc), cancellationToken).ConfigureAwait(false);
        // The accumulator is read only after StreamSseAsync has completed.
        return acc.ToResult();
    }

    /// <summary>
    /// Geração com pesquisa web: usa a ferramenta <c>web_search_20250305</c> server-side.
    /// Não usa SSE: o resultado vem de uma chamada direta e é tratado como texto livre.
    /// </summary>
    private async Task<GenerationResult> GenerateWithSearchAsync(
        string apiKey, GenerationRequest request, CancellationToken cancellationToken)
    {
        // Unlike the streaming path, the system prompt is never cached here, and no effort,
        // thinking or temperature is sent; the server-side tool may run at most five searches.
        Dictionary<string, object?> body = new()
        {
            ["model"] = request.Model,
            ["max_tokens"] = Math.Min(request.MaxTokens, MaxOutputTokens(request.Model)),
            ["system"] = request.SystemPrompt,
            ["messages"] = new[] { new { role = "user", content = BuildUserContent(request) } },
            ["tools"] = new object[]
            {
                new { type = "web_search_20250305", name = "web_search", max_uses = 5 },
            },
        };

        using HttpRequestMessage http = new(HttpMethod.Post, MessagesUrl) { Content = JsonBody(body) };
        http.Headers.Add("x-api-key", apiKey);
        http.Headers.Add("anthropic-version", AnthropicVersion);

        using JsonDocument doc = await GetJsonAsync(http, cancellationToken).ConfigureAwait(false);

        return ParseSearchMessage(doc.RootElement);
    }

    /// <summary>
    /// Concatenates every text block in order and gathers sources from two places: citations
    /// attached to text blocks, and raw search results. This way pages that were found but not
    /// cited still appear, and DedupSources merges the duplicates at the end.
    /// </summary>
    private static GenerationResult ParseSearchMessage(JsonElement root)
    {
        StringBuilder builder = new();
        List<SourceCitation> sources = new();

        if (root.TryGetProperty("content", out JsonElement content)
            && content.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement block in content.EnumerateArray())
            {
                string? type = block.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;
                if (type == "text" && block.TryGetProperty("text", out JsonElement text))
                {
                    string? chunk = text.GetString();
                    // A text block whose text is JSON null is skipped together with its citations.
                    if (chunk is null) continue;
                    builder.Append(chunk);
                    if (block.TryGetProperty("citations", out JsonElement citations)
                        && citations.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement c in citations.EnumerateArray())
                        {
                            AddSource(sources, ReadString(c, "url"), ReadString(c, "title"));
                        }
                    }
                }
                else if (type == "web_search_tool_result"
                    && block.TryGetProperty("content", out JsonElement results)
                    && results.ValueKind == JsonValueKind.Array)
                {
                    // Pesquisas que não viraram citação ainda assim somam às fontes.
                    foreach (JsonElement r in results.EnumerateArray())
                    {
                        AddSource(sources, ReadString(r, "url"), ReadString(r, "title"));
                    }
                }
            }
        }

        // Only a max_tokens stop marks the result as truncated; any other stop reason, or a
        // missing field, leaves it false.
        bool truncated = root.TryGetProperty("stop_reason", out JsonElement stop)
            && stop.GetString() == "max_tokens";

        TokenUsage? usage = null;
        if (root.TryGetProperty("usage", out JsonElement usageEl))
        {
            int inputTokens = ReadInt(usageEl, "input_tokens");
            int outputTokens = ReadInt(usageEl, "output_tokens");
            int cacheRead = ReadInt(usageEl, "cache_read_input_tokens");
            int cacheWrite = ReadInt(usageEl, "cache_creation_input_tokens");
            // Usage stays null when all four counts are zero or absent. Otherwise the total is
            // input plus output only, so 120 in and 30 out give 150, with cache counts kept in
            // their own fields.
            if (inputTokens > 0 || outputTokens > 0 || cacheRead > 0 || cacheWrite > 0)
            {
                usage = new TokenUsage(
                    inputTokens, outputTokens, inputTokens + outputTokens,
                    cacheRead, cacheWrite, ReasoningTokens: 0);
            }
        }

        return new GenerationResult(builder.ToString(), usage, truncated, DedupSources(sources));
    }

    /// <summary>
    /// A missing property or any non-string value gives null, so AddSource receives null rather
    /// than an exception.
    /// </summary>
    private static string? ReadString(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Handles one SSE data payload. Invalid JSON makes JsonDocument.Parse throw, and event types
    /// other than the four handled here pass through the switch without effect.
    /// </summary>
    private static void HandleClaudeEvent(string json, StreamAccumulator acc)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // Eventos que não são objetos JSON são ignorados.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        string? type = root.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;

        switch (type)
        {
            case "message_start":
                // Tokens de entrada e de cache chegam aqui.
                if (root.TryGetProperty("message", out JsonElement msg)
                    && msg.TryGetProperty("usage", out JsonElement usage))
                {
                    acc.InputTokens = ReadInt(usage, "input_tokens");
                    acc.CacheReadTokens = ReadInt(usage, "cache_read_input_tokens");
                    acc.CacheWriteTokens = ReadInt(usage, "cache_creation_input_tokens");
                }
                break;
            case "content_block_delta":
                if (root.TryGetProperty("delta", out JsonElement delta)
                    && delta.TryGetProperty("type", out JsonElement dt)
                    && dt.GetString() == "text_delta"
                    && delta.TryGetProperty("text", out JsonElement text))
                {
                    string? chunk = text.GetString();
                    if (chunk is not null)
                    {
                        // Only text_delta chunks reach the result text; deltas of any other type
                        // add nothing.
                        acc.Text.Append(chunk);
                    }
                }
                break;
            case "message_delta":
                // Tokens de saída saem aqui; pode repetir cache_read/cache_write (mesmo valor).
                // stop_reason = "max_tokens" indica limite atingido.
                if (root.TryGetProperty("delta", out JsonElement mdDelta)
                    && mdDelta.TryGetProperty("stop_reason", out JsonElement stopReason)
                    && stopReason.GetString() == "max_tokens")
                {
                    // Once set, Truncated is never cleared by later events.
                    acc.Truncated = true;
                }
                if (root.TryGetProperty("usage", out JsonElement mdUsage))
                {
                    // Output tokens are overwritten rather than added, so the last message_delta
                    // carrying usage wins.
                    acc.OutputTokens = ReadInt(mdUsage, "output_tokens");

                    int deltaCacheRead = ReadInt(mdUsage, "cache_read_input_tokens");
                    // Cache counts are replaced only when positive, so a zero in the delta cannot
                    // erase the values recorded at message_start.
                    if (deltaCacheRead > 0)
                    {
                        acc.CacheReadTokens = deltaCacheRead;
                    }

                    int deltaCacheWrite = ReadInt(mdUsage, "cache_creation_input_tokens");
                    if (deltaCacheWrite > 0)
                    {
                        acc.CacheWriteTokens = deltaCacheWrite;
                    }
                }
                break;
            case "error":
                // A API pode abortar o stream com um evento de erro; sem isto a falha
                // apareceria como texto vazio em vez de erro.
                string detail = root.TryGetProperty("error", out JsonElement err) ? err.ToString() : json;
                // The message carries the error object's JSON text, or the whole payload when no
                // error property exists.
                throw new HttpRequestException("Erro do provedor durante o streaming: " + detail);
        }
    }

    /// <summary>
    /// Limite de saída da resposta em tokens: Claude 3.5 aceita até 8192, os demais
    /// Claude 3 até 4096 e as famílias 4+ até 64000.
    /// </summary>
    private static int MaxOutputTokens(string? model)
    {
        // A null model becomes an empty string and therefore falls through to the 64000 default.
        string normalized = model?.ToLowerInvariant() ?? string.Empty;
        // This test must precede the plain claude-3 test, because "claude-3-5" also contains
        // "claude-3" and would otherwise get 4096.
        if (normalized.Contains("claude-3-5", StringComparison.Ordinal)
            || normalized.Contains("claude-3.5", StringComparison.Ordinal))
        {
            return 8192;
        }

        if (normalized.Contains("claude-3", StringComparison.Ordinal))
        {
            return 4096;
        }

        return 64000;
    }

    /// <summary>Texto simples sem imagens; bloco misto com imagens em base64 do contrato.</summary>
    private static object BuildUserContent(GenerationRequest request)
    {
        IReadOnlyList<ImageInput> images = request.Images;
        // With no images the plain user string is sent. Otherwise each image is preceded by a text
        // label with its name, and the user text comes last, so two images give five blocks.
        if (images is null || images.Count <= 0)
        {
            return request.UserContent;
        }

        List<object> blocks = new();
        foreach (ImageInput image in images)
        {
            blocks.Add(new { type = "text", text = "Imagem: " + image.Name });
            blocks.Add(new
            {
                type = "image",
                source = new
                {
                    type = "base64",
                    media_type = image.MediaType,
                    data = Convert.ToBase64String(image.Data),
                },
            });
        }
        blocks.Add(new { type = "text", text = request.UserContent });
        return blocks;
    }

    private static string NormalizeEffort(string effort)
    {
        // Case and surrounding spaces are ignored, so " High " becomes high; anything outside the
        // five known levels maps to medium.
        return effort.Trim().ToLowerInvariant() switch
        {
            "low" => "low",
            "medium" => "medium",
            "high" => "high",
            "xhigh" => "xhigh",
            "max" => "max",
            _ => "medium",
        };
    }

    internal static List<ModelInfo> ParseModels(JsonDocument doc)
    {
        List<ModelInfo> models = new();

        // A reply without a data array gives an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array)
        {
            return models;
        }

        foreach (JsonElement item in data.EnumerateArray())
        {
            string? id = item.TryGetProperty("id", out JsonElement idProp) ? idProp.GetString() : null;
            // Entries without an id are dropped, and a missing display_name falls back to the id
            // itself.
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            string displayName = item.TryGetProperty("display_name", out JsonElement nameProp)
                && nameProp.GetString() is { } name
                ? name
                : id;

            models.Add(new ModelInfo(id, displayName));
        }

        return models;
    }
}

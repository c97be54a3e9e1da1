using System.Security.Cryptography;
using System.Text;
using BribeTo.AI;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Logging;

namespace BribeTo.Pipeline;

/// <summary>As chamadas à IA da execução: as opções do provedor no pedido e as regras da resposta.</summary>
internal static class Generation
{
    /// <summary>
    /// <c>max_tokens</c>/<c>max_output_tokens</c> e <c>temperature</c> dos parâmetros do provedor; todos os
    /// parâmetros seguem no pedido.
    /// </summary>
    public static GenerationRequest Request(string model, IReadOnlyDictionary<string, string> parameters, string system, string user,
        IReadOnlyList<ImageInput>? images = null, string? purpose = null, string? cacheKey = null, bool webSearch = false)
    {
        var maxTokens = (parameters.TryGetValue("max_tokens", out var mt) || parameters.TryGetValue("max_output_tokens", out mt))
            && int.TryParse(mt, out var parsed) && parsed > 0 ? parsed : 4096;
        double? temperature = parameters.TryGetValue("temperature", out var t)
            && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var temp) ? temp : null;
        return new GenerationRequest(model, system, user, maxTokens, temperature, parameters,
            CacheSystemPrompt: cacheKey is not null, CacheKey: cacheKey, Images: images, Purpose: purpose, WebSearch: webSearch);
    }

    /// <summary>A resposta; cortada no limite de tokens ou vazia não serve (nada é gravado).</summary>
    public static async Task<GenerationResult> RunAsync(IAIProvider provider, string apiKey, GenerationRequest request,
        IAppLogger? logger, string? correlationId, CancellationToken ct)
    {
        var result = await provider.GenerateAsync(apiKey, request, ct).ConfigureAwait(false);
        if (result.Truncated)
        {
            logger?.Error($"Geração truncada no limite de tokens ({request.Purpose}).", "geracao_truncada", correlationId);
            throw DocumentGenerationException.Truncated();
        }
        if (string.IsNullOrWhiteSpace(result.Text)) throw DocumentGenerationException.Empty();
        return result;
    }

    /// <summary>Versão curta de um texto (hash), para os registros de memória.</summary>
    public static string Version(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
}

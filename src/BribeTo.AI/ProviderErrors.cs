using System.Net;
using System.Net.Http;
using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI;

/// <summary>
/// Traduz falhas de chamada de provedor em mensagens que o usuário entende: limite de requisições,
/// saldo/cota/crédito esgotado, credencial, sobrecarga do provedor, tempo
/// esgotado — e, quando a falha não tem cara de HTTP, o "sem conexão" discreto. Centraliza também o "recuperável vs
/// fatal" e o "foi uma falha de cota?" que a fila de geração usa.
///
/// Os sinais do corpo (saldo zerado, "free tier", billing…) vêm do que os provedores devolvem na prática — o mesmo
/// texto do Claude, do OpenAI/OpenRouter e do Gemini no plano gratuito.
/// </summary>
public static class ProviderErrors
{
    /// <summary>Descrição legível para exibição/log. Usa o status HTTP do
    /// <see cref="HttpRequestException"/> quando existe e cai no bruto quando não.</summary>
    public static string Describe(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // Checked first because it is raised without calling any provider, so it carries no HTTP
        // status.
        if (ex is CircuitOpenException)
        {
            return "Provedor temporariamente indisponível (muitas falhas seguidas). Tente novamente em instantes.";
        }

        if (ex is HttpRequestException http)
        {
            // A HttpRequestException without a status means no response arrived, which is reported
            // as a connection problem below.
            if (http.StatusCode is { } code)
            {
                // Billing is tested before the status switch so that a 429 or 400 caused by
                // exhausted credit gets the quota message instead of the rate-limit or generic
                // one.
                if (IsBillingFault((int)code, ex.Message))
                {
                    return "Saldo ou cota do provedor esgotado. Compre créditos ou revise o plano da sua conta — os trabalhos retomam sozinhos quando o provedor liberar.";
                }

                return code switch
                {
                    HttpStatusCode.TooManyRequests => "Limite de requisições do provedor atingido (429). Aguarde um pouco e tente de novo — ou revise a cota/plano da sua conta.",
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Credencial recusada (401/403): a chave de API é inválida ou expirou. Atualize-a na tela Provedores de IA.",
                    _ when (int)code >= 500 => $"Servidor do provedor sobrecarregado ou fora do ar ({(int)code}). Tente novamente em instantes.",
                    _ => $"Falha HTTP {(int)code} ao chamar o provedor."
                };
            }

            return "Sem conexão com o provedor. Verifique a internet; o sistema tenta de novo automaticamente.";
        }

        // Checked after the HTTP branch; TaskCanceledException derives from
        // OperationCanceledException, and both are described as a timeout here even when the
        // caller cancelled.
        if (ex is TaskCanceledException or OperationCanceledException)
        {
            return "Tempo esgotado ao chamar o provedor.";
        }

        return "Falha ao chamar o provedor: " + ex.Message;
    }

    /// <summary>Status HTTP carimbado na falha, quando houve resposta HTTP (para log e classificação).</summary>
    public static int? StatusCodeOf(Exception ex) => (ex as HttpRequestException)?.StatusCode is { } code ? (int)code : null;

    /// <summary>Faz sentido tentar de novo (transiente)? Inclui o circuito recém-aberto — ele reabre sozinho.</summary>
    public static bool IsRecoverable(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Every HttpRequestException counts as recoverable whatever its status, including 401 and
        // 403; the resilient decorator applies its own narrower status test.
        return ex is CircuitOpenException or HttpRequestException or TaskCanceledException or TimeoutException or IOException;
    }

    /// <summary>A falha parece de quota/saldo/cota estourada? A fila de geração usa isto para retomar o
    /// trabalho sozinha, sem o usuário apertar nada, quando o limite do provedor é liberado.</summary>
    public static bool IsQuota(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Only the exception message is searched for billing signals, so quota is detected only
        // when the thrower puts the provider's body text into that message.
        return ex is HttpRequestException { StatusCode: { } code }
               && IsBillingFault((int)code, ex.Message);
    }

    // === Classificação por causa (Response pipeline) ========================================

    /// <summary>Classifica uma falha de provedor por causa, a partir do status HTTP e do corpo da resposta —
    /// para tratar cada uma de um jeito (backoff longo no rate limit, fazer upgrade de modelo no limite de contexto,
    /// "isso não é para esse modelo" no modelo inválido, alertar o usuário na credencial…). Cobre o que os
    /// provedores devolvem na prática hoje.</summary>
    public static ProviderFault Classify(int? status, string? body)
    {
        var text = body ?? string.Empty;
        bool Has(string token) => text.Contains(token, StringComparison.OrdinalIgnoreCase);

        // Order matters: quota wins over every other cause, so a body with a billing signal is
        // Quota even when it also mentions tokens or a model.
        if (status == 402 || HasBillingSignal(text)) return ProviderFault.Quota;
        if (Has("content_policy") || Has("content_filter") || Has("\"SAFETY\"") || Has("PROHIBITED_CONTENT")
            || Has("blockReason") || Has("\"refusal\"")) return ProviderFault.Content;
        // A 404 counts as a model fault only when the body mentions "model", so a 404 for any
        // other resource falls through to the status switch.
        if (Has("model_not_found") || (status == 404 && Has("model")) || (Has("not_found_error") && Has("model"))) return ProviderFault.Model;
        if (Has("context_length_exceeded") || Has("maximum context") || Has("context window")
            || (Has("token") && Has("exceed"))) return ProviderFault.Request;

        // Reached only when no body signal matched; any other status, including null or 400, gives
        // None.
        return status switch
        {
            401 or 403 => ProviderFault.Credential,
            429 => ProviderFault.Quota,
            >= 500 and <= 599 => ProviderFault.Overload,
            _ => ProviderFault.None
        };
    }

    /// <summary>429/402 que, pelo texto, é saldo/cota/crédito zerado (não apenas rate limit).
    /// Sinais conhecidos: Anthropic "credit balance is too low" (400 invalid_request_error);
    /// Gemini RESOURCE_EXHAUSTED ("enable billing"/"free tier is not available"); OpenAI insufficient_quota;
    /// OpenRouter/Anthropic 402.</summary>
    private static bool IsBillingFault(int status, string body)
    {
        // A 402 counts as billing with any body; 400 and 429 need a billing signal, and any other
        // status never does.
        if (status == 402) return true;
        return (status == 400 || status == 429) && HasBillingSignal(body);
    }

    private static bool HasBillingSignal(string body) =>
        Has(body, "credit balance is too low") || Has(body, "insufficient_quota") || Has(body, "billing_error")
        || Has(body, "free tier is not available") || Has(body, "enable billing") || Has(body, "RESOURCE_EXHAUSTED");

    private static bool Has(string text, string token) =>
        text.Contains(token, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Levantada (sem chamar o provedor) quando o circuito daquele provedor está aberto — proteção contra
/// continuar martelando um serviço que está falhando. A fila de geração trata como recuperável e
/// mantém o trabalho como interrompido para tentar de novo com calma.</summary>
public sealed class CircuitOpenException : Exception
{
    public CircuitOpenException(AIProviderType provider)
        : base($"Circuito aberto para o provedor {provider}; tente novamente mais tarde.")
    {
        Provider = provider;
    }

    public AIProviderType Provider { get; }
}

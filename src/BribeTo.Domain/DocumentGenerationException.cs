namespace BribeTo.Domain;

/// <summary>
/// Falhas de qualidade da geração de documento que <i>nunca</i> podem virar um
/// rascunho gravado: resposta vazia, interrupção por limite de tokens, conteúdo
/// inválido. A camada de aplicação trata esta exceção como uma falha recuperável
/// — loga e segue o fluxo (um erro de redação/speech/limite não derruba o job).
/// </summary>
public sealed class DocumentGenerationException : Exception
{
    /// <summary>
    /// Message is meant for the user, so factories carry full guidance text.
    /// </summary>
    public DocumentGenerationException(string message) : base(message) { }

    /// <summary>
    /// Use when the provider returned no content at all; the message states nothing was saved.
    /// </summary>
    public static DocumentGenerationException Empty()
        => new("O modelo não retornou conteúdo (resposta vazia) — pode ter sido uma recusa, um filtro de conteúdo ou uma falha momentânea do provedor. Nada foi gravado. Tente novamente; se persistir, revise os insumos e o provedor na tela Provedores de IA.");

    /// <summary>
    /// Use when output stopped at the token limit; a partial draft must not be kept.
    /// </summary>
    public static DocumentGenerationException Truncated()
        => new("A geração ficou incompleta porque atingiu o limite de tokens do modelo (documento grande demais para uma única resposta). Nada foi gravado. Como resolver: escolha um modelo com maior capacidade de saída (ex.: Claude 4.x, GPT-5 ou Gemini 2.5/3), aumente o limite de tokens na tela Provedores de IA, ou divida o modelo/os insumos em partes menores.");
}

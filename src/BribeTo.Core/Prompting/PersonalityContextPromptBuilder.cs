using BribeTo.Domain;

namespace BribeTo.Core.Prompting;

/// <summary>
/// Prompt que pede ao modelo o <b>conhecimento GERAL da profissão</b> a partir das notas de contexto de
/// vários trabalhos. Só conhecimento transversal (normas, conselho da classe, formatação, seções-padrão)
/// — <i>nunca</i> dados de um caso específico. Duas variantes: INICIAL (1ª vez, a partir das notas) e DELTA
/// (periódica, o GERAL atual + as notas novas).
/// </summary>
public static class PersonalityContextPromptBuilder
{
    /// <summary>Teto de palavras pedido ao modelo para o GERAL.</summary>
    public const int MaxWords = 250;

    /// <summary>
    /// This text is shared by both the initial and delta prompts, so any change to it alters both
    /// at once. It keeps case-specific data out and asks for uncertain items to be marked
    /// "verificar" rather than invented.
    /// </summary>
    private const string Filter =
        "Inclua SOMENTE conhecimento GERAL da profissão, que valha para QUALQUER trabalho dela: " +
        "o ÓRGÃO regulador/conselho de classe e o que exige, normas técnicas e legislações recorrentes, fontes " +
        "confiáveis e ONDE conferir vigência, requisitos obrigatórios por tipo de documento, seções padrão, " +
        "terminologia e convenções de formatação. NUNCA inclua dados específicos de cliente, obra, projeto, " +
        "pessoas ou números de um caso. Seja factual e conciso; NÃO invente órgãos, normas, números (de lei, artigo, " +
        "processo ou registro) nem nomes de fontes — o que não tiver certeza, marque como \"verificar\".";

    /// <summary>
    /// Prompt INICIAL: as notas são o contexto de trabalhos ANTERIORES (já destilados) da mesma profissão;
    /// o modelo extrai o conhecimento GERAL transversal. O conteúdo (as notas) é informado à parte —
    /// este texto fica estável como instrução nativa do provider.
    /// </summary>
    public static string BuildInitialPrompt(AIProviderType provider, string specialty)
    {
        // The specialty is interpolated into the task sentence, so a blank value is rejected up
        // front instead of producing "trabalhos de  a seguir".
        ArgumentException.ThrowIfNullOrWhiteSpace(specialty);
        // The notes themselves are not embedded here. This prompt stays constant per specialty and
        // provider, and the notes are sent separately as content.
        var task = $"A partir das notas de contexto de trabalhos de {specialty} a seguir, escreva o conhecimento GERAL " +
                   $"da profissão em até {MaxWords} palavras. {Filter}";
        // Only the fallback variant says "use only the provided content", and only Gemini asks for
        // short items. The Claude variant relies on the separate <saida> tag for the output rule.
        return provider switch
        {
            AIProviderType.Claude => $"<tarefa>\n{task}\n</tarefa>\n<saida>\nResponda APENAS com o conhecimento da profissão.\n</saida>",
            AIProviderType.Gemini => $"# Tarefa\n{task}\n\n# Saída\nResponda APENAS com o conhecimento da profissão, em itens curtos.",
            _ => $"{task}\n\nUse apenas o conteúdo fornecido. Responda APENAS com o conhecimento da profissão."
        };
    }

    /// <summary>
    /// Prompt DELTA: o GERAL atual (verdade vigente, que o modelo mantém e atualiza) + as notas novas desde
    /// a última consolidação. Só promove o que for padrão GERAL; funde duplicados; remove obsoletos.
    /// </summary>
    public static string BuildDeltaPrompt(AIProviderType provider, string specialty, string currentGeneral)
    {
        // Both checks run before any text is built, so a bad argument fails fast rather than
        // producing a malformed prompt.
        ArgumentException.ThrowIfNullOrWhiteSpace(specialty);
        // An empty current text is accepted, since only null is rejected; the prompt is then built
        // with an empty "conhecimento atual" section. Unlike the specialty, it may legitimately be
        // blank.
        ArgumentNullException.ThrowIfNull(currentGeneral);
        // The word cap is restated so that merging new notes cannot grow the text past MaxWords
        // (250); duplicates are to be fused and obsolete items removed instead.
        var task = $"Atualize o conhecimento GERAL da profissão de {specialty} abaixo com o que as notas de trabalhos a " +
                   $"seguir acrescentam: promova só os padrões GERAIS e recorrentes, funda duplicados, remova obsoletos " +
                   $"— NÃO recomece do zero. Mantenha em até {MaxWords} palavras. {Filter}";
        // The current knowledge is embedded verbatim between the task and the output instruction.
        // The new notes are supplied separately, as in the initial prompt.
        return provider switch
        {
            AIProviderType.Claude => $"<tarefa>\n{task}\n</tarefa>\n<conhecimento_atual>\n{currentGeneral}\n</conhecimento_atual>\n" +
                                      $"<saida>\nResponda APENAS com o conhecimento atualizado.\n</saida>",
            AIProviderType.Gemini => $"# Tarefa\n{task}\n\n# Conhecimento atual\n{currentGeneral}\n\n# Saída\nResponda APENAS com o conhecimento atualizado.",
            _ => $"{task}\n\nConhecimento atual:\n{currentGeneral}\n\nUse apenas o conteúdo fornecido. Responda APENAS com o conhecimento atualizado."
        };
    }
}

using BribeTo.Domain;
using Modelo = BribeTo.Domain.AIProviderType;

namespace BribeTo.Core.Prompting;

/// <summary>
/// Monta o metaprompt que um agente de IA recebe para <b>criar ou atualizar a própria persona</b>. A
/// persona é o documento que <em>molda o estilo</em> do gerador, e não a fonte da verdade de um
/// caso. A IA produz uma instrução de sistema com vozes, raciocínios, formatos e ética próprios da
/// especialidade.
/// <para>
/// O metaprompt pede <em>por especialidade</em>. Assim, uma única persona serve a vários tipos de
/// documento da mesma área. Os formatos divergem por provedor, mas o documento pedido é o mesmo.
/// </para>
/// </summary>
public static class PersonalityPromptBuilder
{
    /// <summary>Limites do tamanho do brief.</summary>
    public const int MinWords = 150;
    /// <summary>
    /// MaxWords is interpolated into both metaprompts with MinWords, so changing either limit
    /// changes the instruction both prompts send for the persona body.
    /// </summary>
    public const int MaxWords = 300;

    /// <summary>Formato de documento da persona — a IA entrega EXATAMENTE estas seções, nesta ordem.</summary>
    private static string SkillFormat(string specialty) =>
        $"Produza a persona como um documento skill.md: comece com frontmatter YAML entre --- contendo " +
        $"name: {specialty} e description: (uma linha dizendo quando usar esta persona). Depois o corpo em " +
        $"Markdown com as seções, nesta ordem: ## Escopo (o que domina e o que está fora); " +
        $"## Vocabulário e registro; ## Raciocínio; ## Formatos e formatação; ## Ética e limites; " +
        $"## Recusar ou encaminhar; ## Incerteza; ## Conformidade (órgãos, normas e fontes). Em ## Conformidade, " +
        $"monte o MAPA de conformidade GERAL da profissão (nunca de um cliente): (a) o ÓRGÃO regulador/conselho de " +
        $"classe, quando houver, e o que ele exige — se a profissão NÃO tiver conselho próprio, diga isso e use a " +
        $"legislação geral aplicável; (b) as FAMÍLIAS de normas técnicas/legislações ESTÁVEIS que regem os " +
        $"documentos da área; (c) ONDE e COMO buscar e CONFIRMAR vigência (sites oficiais, diário oficial, portais " +
        $"de jurisprudência); (d) os requisitos OBRIGATÓRIOS típicos por tipo de documento. Registre só órgãos/" +
        $"normas NOTÓRIOS e estáveis; NUNCA invente número de lei, artigo, processo, súmula ou registro, nem nome " +
        $"de fonte inexistente — o que não tiver certeza, marque como \"verificar\". Em ## Formatos e formatação, registre a NORMA DE " +
        $"FORMATAÇÃO da profissão quando existir (ex.: ABNT NBR 14724; padrão de peças jurídicas), com VALORES " +
        $"CONCRETOS (fonte, tamanho, entrelinhas, margens, papel) — essa norma vale para TODOS os trabalhos " +
        $"desta persona, mas o MODELO de referência tem prioridade: a norma só preenche o que o modelo não " +
        $"define ou corrige quando o modelo desrespeita uma norma obrigatória. A persona molda o ESTILO, nunca " +
        $"a verdade: não inventar dados nem credenciais. Mantenha o corpo entre {MinWords} e {MaxWords} " +
        $"palavras. Responda APENAS com o skill.md.";

    public static string BuildInitialPrompt(Modelo provider, string specialty)
    {
        // A blank specialty is rejected early because it fills the frontmatter name and the
        // "sênior" persona line, and it is also the key passed to the compliance anchor lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(specialty);
        // Âncora de conformidade da especialidade (quando houver): junto do formato skill.md, a IA
        // monta a seção ## Conformidade ancorada em fontes conhecidas da profissão.
        var anchor = ProfessionComplianceSeeds.AnchorFor(specialty);
        // An empty anchor adds no clause at all, so the prompt never asks the AI to expand a
        // missing anchor; a non-empty anchor is appended after the skill.md format text.
        var anchorClause = anchor.Length > 0
            ? $" Use como ponto de partida da seção ## Conformidade esta âncora (expanda-a; NÃO a contradiga nem invente além dela):\n{anchor}"
            : string.Empty;
        // The format text comes before the anchor clause so that "a seção ## Conformidade" in the
        // clause refers to a section the format has already defined.
        var core = $"Crie a persona de um(a) {specialty} sênior. {SkillFormat(specialty)}{anchorClause}";

        // Only the wrapping differs by provider, with XML-style tags for OpenAI, Markdown
        // headings for Gemini and plain text otherwise; the core request stays identical so
        // one persona format serves all of them.
        return provider switch
        {
            Modelo.OpenAI =>
                $"<tarefa>\n{core}\n</tarefa>\n" +
                $"<regras>\n- Seja específico e prático.\n- Sem preâmbulos.\n</regras>",
            Modelo.Gemini =>
                $"# Tarefa\n{core}\n\n# Regras\n1. Seja específico e prático.\n2. Não inclua preâmbulos.",
            _ => $"{core} Seja específico, prático e direto.",
        };
    }

    /// <summary>
    /// Refines an existing persona instead of creating a new one. The current brief is placed after
    /// the task so the instructions come before the material they apply to.
    /// </summary>
    public static string BuildConsolidationPrompt(Modelo provider, string specialty, string currentBrief)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(specialty);
        // An empty brief is accepted and only null is rejected, so an empty persona still produces
        // a valid prompt with an empty current-persona block.
        ArgumentNullException.ThrowIfNull(currentBrief);

        // No compliance anchor is added here; the refine prompt relies on the Conformidade section
        // already present in the current brief.
        var core =
            $"Refine a persona (skill.md) de um(a) {specialty} a seguir. MANTENHA o que já está bom e correto, " +
            $"incorpore melhorias e remova imprecisões. NÃO recomece do zero — preserve a identidade e o " +
            $"formato skill.md (frontmatter name/description + as seções). Atualize a seção ## Conformidade com os " +
            $"órgãos, normas e fontes que se confirmaram, mantendo-a GERAL da profissão; NUNCA invente fontes, " +
            $"números ou nomes. Mantenha o corpo entre {MinWords} e {MaxWords} palavras. Responda APENAS com o skill.md atualizado.";

        // The tag and heading names match the ones BuildInitialPrompt uses for each provider, so
        // each provider sees the same structure in both prompts.
        return provider switch
        {
            Modelo.OpenAI => $"<tarefa>\n{core}\n</tarefa>\n<persona_atual>\n{currentBrief}\n</persona_atual>",
            Modelo.Gemini => $"# Tarefa\n{core}\n\n# Persona atual\n{currentBrief}",
            _ => $"{core}\n\nPersona atual:\n{currentBrief}",
        };
    }
}

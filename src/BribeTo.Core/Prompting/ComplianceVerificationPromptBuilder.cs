/*
 * Builds the system and user prompts for three compliance checks: an online pass that searches
 * official sources, an offline pass that relies only on the model's own knowledge, and a periodic
 * revalidation of earlier findings. Each mode has a system builder that wraps a fixed body for the
 * provider and a user builder that assembles the profession, optional document summary and
 * compliance points with a StringBuilder. Every method is static and shares no state, so calls can
 * come in any order.
 */
using BribeTo.Domain;

namespace BribeTo.Core.Prompting;

/// <summary>
/// Constrói os prompts da <b>verificação de conformidade</b> sob demanda — pesquisa a vigência
/// e atualizações de normas/leis/jurisprudência contra fontes <b>oficiais</b>. Montado em .NET puro.
/// </summary>
public static class ComplianceVerificationPromptBuilder
{
    /// <summary>
    /// System text for the online check. It asks for one comprehensive search pass with a real URL
    /// per point, and uses the same "não confirmado" fallback phrase that BuildUser repeats at its
    /// end, so both messages give the model one rule.
    /// </summary>
    private const string Body =
        """
        Você é um VERIFICADOR DE CONFORMIDADE. Recebe um documento (tipo + conteúdo) e deve USAR A BUSCA para consultar FONTES OFICIAIS. Em UMA pesquisa ABRANGENTE, considere o documento INTEIRO: identifique TODOS os pontos que precisam de conformidade para ESTE tipo de documento (normas técnicas, leis, cláusulas/menções obrigatórias, jurisprudência, requisitos do conselho de classe) e verifique TODOS de uma vez. Para cada ponto, informe o que foi confirmado ou o que mudou e a URL REAL da fonte oficial.
        Regras CRÍTICAS (anti-invenção):
        - Só afirme algo com base em uma fonte que você REALMENTE encontrou na busca (com URL). Sem fonte → escreva "não confirmado — verificar em <fonte oficial>".
        - NUNCA invente número de lei, artigo, processo, súmula, registro ou URL; não cite fonte que não exista.
        - Prefira sites OFICIAIS (conselho de classe, órgão regulador, Planalto/legislação, tribunais).
        - Cubra o documento inteiro numa só passada; seja CONCISO (itens curtos). NÃO redija o documento — apenas verifique a conformidade.
        """;

    /// <summary>Verificação <b>offline</b> (sem busca): usa o conhecimento do modelo e o mapa de
    /// conformidade da profissão; indica os pontos e marca <b>"(a verificar na fonte oficial)"</b> em tudo,
    /// sem URL e SEM afirmar vigência (o conhecimento do modelo pode estar desatualizado). Regra anti-invenção: nada de leis/URLs falsas.</summary>
    private const string OfflineBody =
        """
        Você é um assistente de conformidade SEM acesso à internet (a busca não está disponível). Use SOMENTE o seu conhecimento para indicar os órgãos, as normas/leis e os requisitos que regem este tipo de documento nesta profissão. CRÍTICO:
        - NÃO afirme que algo está vigente/atualizado — você não tem como confirmar agora.
        - NUNCA invente número de lei, artigo, processo, súmula ou registro, NEM links/URLs (você não tem fontes).
        - Prefira nomear ÓRGÃOS e FAMÍLIAS de norma (estáveis); qualquer citação específica marque com "(a verificar)".
        - Para CADA ponto, acrescente "(a verificar na fonte oficial)". Seja conciso. NÃO redija o documento.
        """;

    /// <summary>
    /// Revalidação <b>periódica</b>: re-checa CADA fonte da verificação anterior contra fonte oficial
    /// e reporta <b>sem mudanças</b> ou o que <b>mudou</b> + URL.
    /// </summary>
    private const string RevalidationBody =
        """
        Você REVALIDA uma verificação de conformidade já feita antes. USE A BUSCA apenas para checar se algo MUDOU desde a data informada nas normas/leis/jurisprudências e fontes listadas. Regras:
        - Se NADA mudou, responda EXATAMENTE: SEM MUDANÇAS
        - Se algo mudou, liste SOMENTE o que mudou, cada item com a URL REAL da fonte oficial.
        - NUNCA invente número de lei, artigo, processo, súmula, registro ou URL. Sem fonte → não afirme mudança.
        - Seja muito CONCISO. NÃO redija o documento.
        """;

    /// <summary>
    /// Only OpenAI and Gemini get a wrapper (tags or a Markdown heading); any other provider value
    /// gets the bare body with no framing.
    /// </summary>
    public static string BuildSystem(AIProviderType provider) => provider switch
    {
        AIProviderType.OpenAI => "<tarefa>\n" + Body + "\n</tarefa>",
        AIProviderType.Gemini => "# Tarefa\n" + Body,
        _ => Body,
    };

    /// <summary>
    /// The message is laid out in this order: the profession line, an optional summary line, a
    /// blank line, then either the anchor or a generic instruction, then a closing reminder. For
    /// example, "Engenharia" with an empty hint and an empty anchor gives "Profissão:
    /// Engenharia.\n\nIdentifique …\n\nBusque e relate …".
    /// </summary>
    public static string BuildUser(string specialty, string complianceAnchor, string documentTypeHint)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Profissão: ").Append(specialty).Append('.').Append('\n');
        // A hint made only of whitespace is dropped together with its label, so the prompt never
        // shows an empty "resumo" line.
        if (!string.IsNullOrWhiteSpace(documentTypeHint))
        {
            sb.Append("Documento sendo produzido (resumo): ").Append(documentTypeHint).Append('\n');
        }

        // This blank line separates the header from the task even when the summary line was
        // skipped.
        sb.Append('\n');
        // The anchor is appended verbatim with no trailing newline. The "\n\n" that opens the
        // closing reminder supplies the gap after it.
        if (!string.IsNullOrWhiteSpace(complianceAnchor))
        {
            sb.Append("Pontos de conformidade a verificar (confirme a vigência/atualizações nas fontes OFICIAIS):\n");
            sb.Append(complianceAnchor);
        }
        else
        {
            sb.Append("Identifique o órgão regulador, as normas/leis e a jurisprudência que regem este tipo de documento nesta profissão e verifique a vigência nas fontes OFICIAIS.");
        }

        // Added in both branches, so the request for status, changes and an official URL per point
        // always ends the message.
        sb.Append("\n\nBusque e relate: o que continua vigente, o que mudou e a URL oficial de cada ponto. Sem fonte encontrada → \"não confirmado — verificar em <fonte>\". Não invente.");
        return sb.ToString();
    }

    public static string BuildOfflineSystem(AIProviderType provider) => provider switch
    {
        AIProviderType.OpenAI => "<tarefa>\n" + OfflineBody + "\n</tarefa>",
        AIProviderType.Gemini => "# Tarefa\n" + OfflineBody,
        _ => OfflineBody,
    };

    /// <summary>
    /// Same layout as BuildUser, but the anchor is framed as a starting map rather than points to
    /// confirm. The closing asks for the "(a verificar na fonte oficial)" mark on each point
    /// instead of a search.
    /// </summary>
    public static string BuildOfflineUser(string specialty, string complianceAnchor, string documentTypeHint)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Profissão: ").Append(specialty).Append('.').Append('\n');
        if (!string.IsNullOrWhiteSpace(documentTypeHint))
        {
            sb.Append("Documento sendo produzido (resumo): ").Append(documentTypeHint).Append('\n');
        }

        sb.Append('\n');
        if (!string.IsNullOrWhiteSpace(complianceAnchor))
        {
            sb.Append("Ponto de partida (mapa de conformidade da profissão):\n").Append(complianceAnchor);
        }
        else
        {
            sb.Append("Identifique o órgão regulador, as normas/leis e os requisitos que regem este tipo de documento nesta profissão.");
        }

        sb.Append("\n\nListe os órgãos, normas e requisitos do SEU conhecimento, marcando CADA ponto com \"(a verificar na fonte oficial)\". Não invente números nem links.");
        return sb.ToString();
    }

    /// <summary>
    /// Wraps RevalidationBody the same way as the other two system builders.
    /// </summary>
    public static string BuildRevalidationSystem(AIProviderType provider) => provider switch
    {
        AIProviderType.OpenAI => "<tarefa>\n" + RevalidationBody + "\n</tarefa>",
        AIProviderType.Gemini => "# Tarefa\n" + RevalidationBody,
        _ => RevalidationBody,
    };

    /// <summary>
    /// Unlike the other user builders, nothing here is checked for whitespace. The date and the
    /// previous findings are always appended under their labels, so an empty sinceDate still leaves
    /// the "Última verificação em:" line in place.
    /// </summary>
    public static string BuildRevalidationUser(string specialty, string previousFindings, string sinceDate)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Profissão: ").Append(specialty).Append('.').Append('\n');
        sb.Append("Última verificação em: ").Append(sinceDate).Append('\n');
        sb.Append("\nVerificação anterior (normas/fontes a revalidar):\n").Append(previousFindings);
        // Repeats the exact "SEM MUDANÇAS" reply from RevalidationBody so the expected no-change
        // answer appears in both the system and the user message.
        sb.Append("\n\nDesde aquela data, algo MUDOU? Responda \"SEM MUDANÇAS\" se nada mudou; senão, só o que mudou + URL real.");
        return sb.ToString();
    }
}

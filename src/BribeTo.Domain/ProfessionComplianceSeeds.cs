/*
 * Keeps a fixed, in-memory table of compliance profiles keyed by specialty name, and turns one
 * profile into a text anchor for the compliance-advisor question. Each profile holds a body or
 * registry, a list of norms, a list of official sources and a closing note. All lookups go through
 * For, and Has and AnchorFor follow the same matching rule. A specialty that is null or not in the
 * table gives null, false or an empty string, so the caller keeps its usual path. The twelve keys
 * are the same strings as Specialties.Base, so every base specialty currently has a seed.
 */
namespace BribeTo.Domain;

/// <summary>
/// Seeds de compliance por profissão: uma âncora fixa (órgão/registro, normas,
/// fontes oficiais) para o compliance-advisor começar com algo sólido e naming
/// estável. Aditivo: uma especialidade sem seed continua com o caminho atual
/// (sonda os consultores).
/// </summary>
public sealed record ProfessionCompliance(
    string Orgao,
    IReadOnlyList<string> Normas,
    IReadOnlyList<string> Fontes,
    string Observacao);

public static class ProfessionComplianceSeeds
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "ADVOGADO(A)" finds the same profile as
    /// "advogado(a)". Accents, spacing and parentheses must still match exactly, so "tecnico(a) em
    /// eletronica" without accents finds nothing. The initializer assigns through the indexer, so a
    /// repeated key would silently replace the earlier entry instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ProfessionCompliance> Map =
        new Dictionary<string, ProfessionCompliance>(StringComparer.OrdinalIgnoreCase)
        {
            ["contador(a)"] = new(
                "CRC (regional) / CFC (federal)",
                new[] { "NBC — Normas Brasileiras de Contabilidade", "legislação tributária e fiscal" },
                new[] { "cfc.org.br", "CRC do estado", "Receita Federal (gov.br/receitafederal)", "CARF", "Diário Oficial da União" },
                "Demonstrações e laudos seguem as NBC; responsabilidade técnica do contador registrado."),

            ["advogado(a)"] = new(
                "OAB (seccional e Conselho Federal)",
                new[] { "Constituição e códigos vigentes", "Estatuto da Advocacia (Lei 8.906/94)", "jurisprudência dos tribunais" },
                new[] { "Planalto (planalto.gov.br)", "LexML", "STF (stf.jus.br)", "STJ (stj.jus.br)", "TST e tribunais", "Diário da Justiça eletrônico" },
                "Peças costumam exigir fundamentação legal e pedido; citar artigo/súmula/jurisprudência só após confirmar vigência."),

            ["engenheiro(a) civil"] = new(
                "CREA (regional) / CONFEA (federal)",
                new[] { "ABNT NBR aplicáveis", "ART — Anotação de Responsabilidade Técnica", "legislação ambiental e urbanística" },
                new[] { "confea.org.br", "CREA do estado", "ABNT (abnt.org.br)", "Inmetro", "prefeitura (código de obras/plano diretor)" },
                "Laudos e projetos exigem ART e responsável técnico; números de NBR devem ser confirmados (revisões mudam)."),

            ["analista de sistemas"] = new(
                "Sem conselho de classe obrigatório",
                new[] { "LGPD (Lei 13.709/18)", "Marco Civil da Internet (12.965/14)", "ISO/IEC 27001 e 27002" },
                new[] { "ANPD (gov.br/anpd)", "ISO", "NIST", "Planalto (legislação)" },
                "Documentos que tratam dados pessoais seguem a LGPD; não há registro profissional obrigatório."),

            ["arquiteto(a)"] = new(
                "CAU/BR e CAU do estado",
                new[] { "ABNT NBR (incl. NBR 9050 — acessibilidade)", "RRT — Registro de Responsabilidade Técnica", "legislação urbanística" },
                new[] { "caubr.gov.br", "ABNT", "prefeitura (plano diretor/código de obras)", "Inmetro" },
                "Projetos exigem RRT e responsável técnico; acessibilidade (NBR 9050) é recorrente."),

            ["técnico(a) de segurança do trabalho"] = new(
                "Registro no MTE (Ministério do Trabalho) — sem conselho próprio",
                new[] { "NRs — Normas Regulamentadoras", "CLT", "NHO da Fundacentro" },
                new[] { "gov.br/trabalho", "Fundacentro", "eSocial", "Diário Oficial da União" },
                "PGR/PPRA/laudos seguem as NRs aplicáveis; o número e a redação da NR precisam ser confirmados (são atualizados)."),

            ["técnico(a) em eletrotécnica"] = new(
                "CFT — Conselho Federal dos Técnicos Industriais (antes no CREA) / CRT do estado",
                new[] { "ABNT NBR 5410 (baixa tensão)", "NBR 14039 (média tensão)", "NBR 5419 (SPDA)", "NR-10" },
                new[] { "cft.org.br", "ABNT", "Inmetro", "ANEEL (quando rede de distribuição)" },
                "Projetos elétricos seguem a NBR 5410/14039; trabalhos com eletricidade observam a NR-10."),

            ["técnico(a) em eletrônica"] = new(
                "CFT — Conselho Federal dos Técnicos Industriais / CRT do estado",
                new[] { "ABNT NBR e IEC aplicáveis ao equipamento", "NR-10 quando houver risco elétrico" },
                new[] { "cft.org.br", "ABNT", "Inmetro", "ANATEL (quando telecom/radiofrequência)" },
                "Documentos técnicos seguem a norma do equipamento/sistema; confirmar a norma específica aplicável."),

            ["administrador(a) de empresa"] = new(
                "CRA (regional) / CFA (federal)",
                new[] { "Lei das S.A. (6.404/76)", "Código Civil (sociedades)", "normas do CFA" },
                new[] { "cfa.org.br", "CRA do estado", "Planalto", "Junta Comercial", "Diário Oficial" },
                "Documentos societários/empresariais seguem a legislação societária; confirmar dispositivos aplicáveis."),

            ["analista de infraestrutura"] = new(
                "Sem conselho de classe obrigatório",
                new[] { "ISO/IEC 27001 e 20000", "ITIL (boas práticas)", "LGPD quando houver dados pessoais" },
                new[] { "ISO", "NIST", "ANPD (gov.br/anpd)" },
                "Boas práticas (ISO/ITIL) e LGPD quando tratar dados; não há registro profissional obrigatório."),

            ["analista financeiro"] = new(
                "Sem conselho próprio; CVM/BACEN quando mercado de capitais (ANBIMA autorregula)",
                new[] { "regulação da CVM e do BACEN", "CPC/IFRS (normas contábeis)", "Lei 6.404/76" },
                new[] { "gov.br/cvm", "bcb.gov.br", "CPC (Comitê de Pronunciamentos Contábeis)", "ANBIMA", "B3" },
                "Conformidade depende do produto/mercado; relatórios seguem normas contábeis e regulação aplicável."),

            ["consultor de vendas"] = new(
                "Sem conselho de classe",
                new[] { "CDC — Código de Defesa do Consumidor (Lei 8.078/90)", "Código Civil (contratos)", "regras setoriais conforme o produto" },
                new[] { "Planalto (CDC)", "Senacon/Procon", "agência reguladora do setor (ex.: ANATEL, ANS)" },
                "Propostas e contratos observam o CDC e a regra setorial do produto; confirmar a norma do setor."),
        };

    /// <summary>
    /// The null check short-circuits before TryGetValue, which would throw on a null key, so a null
    /// specialty simply returns null. For example, For("Arquiteto(a)") returns the CAU profile and
    /// For("médico") returns null.
    /// </summary>
    public static ProfessionCompliance? For(string? specialty)
        => specialty is not null && Map.TryGetValue(specialty, out var profile) ? profile : null;

    /// <summary>
    /// Matches exactly when For would return a profile, so Has(x) is true if and only if For(x) is
    /// not null, without fetching the record.
    /// </summary>
    public static bool Has(string? specialty)
        => specialty is not null && Map.ContainsKey(specialty);

    /// <summary>Bloco de âncora para compor a pergunta ao consultor.</summary>
    public static string AnchorFor(string? specialty)
    {
        var profile = For(specialty);
        // An unknown or null specialty yields an empty string rather than null, so the caller can
        // append the result to a prompt without checking and simply adds nothing.
        if (profile is null) { return string.Empty; }

        // Builds five newline-separated lines: a fixed header that asks the reader to confirm
        // validity in official sources and forbids inventing numbers, then the body, the norms and
        // the sources each joined with "; ", and finally the note, with no trailing newline. For
        // example, "arquiteto(a)" gives the norms line "- Normas/leis: ABNT NBR (incl. NBR 9050 —
        // acessibilidade); RRT — Registro de Responsabilidade Técnica; legislação urbanística".
        return "Ponto de partida de conformidade (âncora estável — confirme SEMPRE a vigência nas fontes oficiais; nunca invente números de lei/artigo/processo/registro):\n"
               + $"- Órgão/registro: {profile.Orgao}\n"
               + $"- Normas/leis: {string.Join("; ", profile.Normas)}\n"
               + $"- Fontes oficiais: {string.Join("; ", profile.Fontes)}\n"
               + $"- Observação: {profile.Observacao}";
    }
}

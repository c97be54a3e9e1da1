using BribeTo.Domain;
using Modelo = BribeTo.Domain.AIProviderType;

namespace BribeTo.Core.Prompting;

/// <summary>
/// Monta o prompt do modo opcional de <b>revisão semântica com realces</b>. A IA reproduz o rascunho
/// preenchido e devolve o conteúdo em <see cref="TextRun"/>s. Cada recomendação de revisão vira um run
/// <b>realçado</b> (<c>highlight</c>): amarelo para alterar, adicionar, corrigir ou conformidade, e
/// vermelho para remover. O resultado serve à revisão final de uma pessoa.
/// <para>
/// O formato de resposta é o MESMO do rascunho ([{"runs":[{"text":"…","highlight":"yellow|red"}]},…])
/// — só passam a existir runs realçados nos pontos anotados; todo o resto sai sem realce.
/// </para>
/// </summary>
public static class SemanticReviewPromptBuilder
{
    /// <summary>Cor do run de <em>recomendação</em> (alterar/adicionar, corrigir gramática ou conformidade): amarelo.</summary>
    public const string HighlightChange = "yellow";
    /// <summary>Cor do run de sugestão de <em>remoção</em>: vermelho.</summary>
    public const string HighlightRemove = "red";

    /// <summary>
    /// The JSON examples inside this verbatim string use doubled quotes, so each "" becomes a
    /// single " in the prompt. The literal "yellow" and "red" values here must stay equal to
    /// HighlightChange and HighlightRemove, because the text does not interpolate those constants.
    /// </summary>
    public const string ReviewLayer =
        @"# Revisão semântica (camada extra deste modo)
Além de reproduzir o documento com os dados (regras-base acima), faça uma REVISÃO SEMÂNTICA de
adequação a ESTE caso e entregue o documento ANOTADO para a revisão final de uma pessoa. Avalie, à luz
da sua profissão e das normas/leis vigentes (sua persona é a régua):
- Cobertura: todo dado relevante do rascunho aparece, no lugar e com o sentido certos?
- Contradição: algo no texto preenchido conflita com os dados (datas, valores, partes, prazos)?
- Aplicabilidade ao caso: alguma seção/cláusula do modelo deixou de fazer sentido para este caso?
- Lacunas: os campos sem dado estão marcados (jamais inventados)?
- Voz e norma: está como um(a) profissional da área faria e respeita a norma aplicável?
- Conformidade normativa/legal: para o TIPO de documento em questão, ele cumpre os requisitos OBRIGATÓRIOS
  (cláusulas, seções, menções legais, dados exigidos) que o órgão/conselho de classe, as normas técnicas e
  a legislação da sua profissão impõem a ESSE tipo? Direcione-se às fontes da SUA profissão (conselho de
  classe, normas técnicas, legislação e jurisprudência aplicáveis), usando o mapa de Conformidade da sua
  persona e as FONTES VERIFICADAS que forem fornecidas no contexto; se a profissão não tiver norma própria,
  use a legislação geral aplicável.
- Gramática e concordância: o texto — INCLUSIVE o que veio do MODELO original — tem erros de ortografia,
  acentuação, concordância (verbal e nominal), regência, pontuação ou digitação? (Só neste modo o texto
  do modelo é revisado gramaticalmente; e mesmo aqui a correção é apenas SUGERIDA, nunca aplicada à força.)

## Como marcar (NÃO altere nem remova o documento — apenas ACRESCENTE recomendações)
Reproduza o documento NORMALMENTE (com os dados aplicados). Onde houver recomendação, INSIRA, logo após
a parte pertinente, um ou mais parágrafos de recomendação e, em seguida, o trecho ORIGINAL para comparação:
- ALTERAR ou ADICIONAR → um run realçado de AMARELO:
  {""text"":""Sugestão (alterar/adicionar): <o que> — Motivo: <por quê>"",""highlight"":""yellow""}
- REMOVER → um run realçado de VERMELHO:
  {""text"":""Sugestão (remover): <o que> — Motivo: <por quê>"",""highlight"":""red""}
- CORRIGIR GRAMÁTICA (ortografia, acentuação, concordância, regência, pontuação ou digitação),
  INCLUSIVE no texto vindo do modelo → um run realçado de AMARELO:
  {""text"":""Sugestão (corrigir gramática): <forma correta> — Motivo: <erro apontado>"",""highlight"":""yellow""}
- CONFORMIDADE (requisito obrigatório do órgão/norma/lei ausente ou em desacordo para este tipo de
  documento) → um run realçado de AMARELO:
  {""text"":""Sugestão (conformidade): <requisito> — Base: <órgão/norma, se tiver certeza; senão 'verificar a norma aplicável'> — Motivo: <por quê>"",""highlight"":""yellow""}
- Logo ABAIXO de cada recomendação, repita o trecho ORIGINAL (sem realce), prefixado com ""Original: "",
  para a pessoa comparar. Para uma ADIÇÃO de algo que não existia, escreva ""Original: (ausente)"".

Regras desta camada:
- NÃO apague, encurte nem reescreva o texto do documento: as remoções são apenas SUGERIDAS (em
  vermelho) e o texto original PERMANECE no lugar.
- Anti-resumo (CRÍTICO): reproduza o documento na ÍNTEGRA — NUNCA resuma, condense, encurte nem
  reescreva o texto (do modelo ou preenchido), nem a pretexto de corrigir a gramática ou ""melhorar"" o
  estilo. A correção gramatical entra SOMENTE como recomendação amarela (com o ""Original:"" logo abaixo);
  o texto segue completo, na ordem original, sem perder sentido, números, datas, nomes próprios nem
  termos técnicos/legais.
- Fontes REAIS (CRÍTICO): ao apontar conformidade, cite apenas órgãos e famílias de norma NOTÓRIOS e
  estáveis (o conselho da profissão, ABNT, NRs, códigos vigentes) e as FONTES VERIFICADAS fornecidas no
  contexto. NUNCA invente número de lei, artigo, processo, súmula ou registro profissional, nem nome de
  fonte que não exista. NÃO afirme que algo está ""vigente/atualizado"": quando não tiver certeza, recomende
  ""confirmar a norma aplicável e a vigência"" e indique ONDE verificar. Conformidade entra SÓ como
  recomendação (amarela) — nunca altera o teor.
- Seja conservador: marque só o que o caso realmente pede; ajuste mínimo e sempre justificado.
- O campo ""highlight"" aparece SOMENTE nos runs de RECOMENDAÇÃO; todo o resto do documento fica sem realce.
- Nunca invente dados para ""completar"": uma lacuna vira o marcador de preenchimento + uma recomendação
  amarela explicando o que falta confirmar.";

    /// <summary>
    /// The review layer is appended to the full system prompt from SystemPromptBuilder, so this
    /// mode inherits the same base rules and response format as the plain draft.
    /// </summary>
    public static string Build(Modelo provider, string specialty, string? taskContext = null)
    {
        // specialty and taskContext are passed through unchanged, so any argument checks are the
        // ones SystemPromptBuilder.Build performs.
        var baseRules = SystemPromptBuilder.Build(provider, specialty, taskContext);
        // Only OpenAI gets the layer wrapped in a tag, matching the XML-style wrapping used for
        // that provider elsewhere; other providers get the Markdown headings as written.
        var review = provider == Modelo.OpenAI
            ? $"<revisao_semantica>\n{ReviewLayer}\n</revisao_semantica>"
            : ReviewLayer;
        // The blank line keeps the review heading from running into the last line of the base
        // rules.
        return baseRules + "\n\n" + review;
    }
}

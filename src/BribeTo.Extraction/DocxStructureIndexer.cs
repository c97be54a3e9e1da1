using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BribeTo.Extraction;

/// <summary>
/// Estrutura navegável de um templ .docx como texto (EXP5.2). Num modelo configurado
/// o payload do utilizador só cabe em <see cref="DocxTemplateFiller" />, que mexe nos
/// elementos <em>em vivo</em>. Este índice serve para a LLM e para o anotador acertarem no
/// <em>âncora</em> estável desses mesmos elementos: <c>b2</c> (corpo),
/// <c>f0.p1</c> / <c>h0.p0.d0</c> (rodapé/cabeçalho), <c>…c0.p0</c> (célula de tabela).
/// </summary>
public static class DocxStructureIndexer
{
    public static OpenXmlElement? Resolve(MainDocumentPart main, string anchor)
    {
        System.ArgumentNullException.ThrowIfNull(main);
        if (string.IsNullOrWhiteSpace(anchor)) return null;
        // Anchors starting with 'f' or 'h' point into header or footer parts, and the first
        // character also picks which kind. Every other anchor is resolved against the body, whose
        // anchors start with 'b'.
        if (anchor[0] is 'f' or 'h') return ResolveHeaderFooter(main, anchor, anchor[0]);
        var body = main.Document?.Body;
        return body is null ? null : Resolve(body, anchor);
    }

    private static OpenXmlElement? ResolveHeaderFooter(MainDocumentPart main, string anchor, char kind)
    {
        OpenXmlElement? node = null;
        foreach (var hop in anchor.Split('.'))
        {
            if (hop.Length < 2 || !int.TryParse(hop.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var idx))
                return null;
            node = hop[0] switch
            {
                'f' or 'h' when node is null => HeaderFooterRoot(main, kind, idx),
                'p' when node is not null => node.ChildElements.OfType<Paragraph>().ElementAtOrDefault(idx),
                'd' when node is not null => node.Descendants<Drawing>().ElementAtOrDefault(idx),
                _ => null,
            };
            if (node is null) return null;
        }
        return node;
    }

    private static OpenXmlElement? HeaderFooterRoot(MainDocumentPart main, char kind, int idx) =>
        kind == 'h'
            ? main.HeaderParts.ElementAtOrDefault(idx)?.Header
            : main.FooterParts.ElementAtOrDefault(idx)?.Footer;

    /// Resolve um âncora no corpo (blocos de topo + linhas/células de tabela); <c>null</c> se
    /// o âncora não existir.
    public static OpenXmlElement? Resolve(Body body, string anchor)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        if (string.IsNullOrWhiteSpace(anchor))
            return null;
        // O âncora é caminho descendente: <c>b</c> escolhe o bloco de topo do corpo; 
        // <c>r</c> linha dentro de uma tabela; <c>c</c> célula dentro da linha; 
        // <c>p</c> parágrafo dentro da célula; <c>d</c> desenho dentro do elemento actual. 

        OpenXmlElement? current = null;
        foreach (var hop in anchor.Split('.'))
        {
            // Every hop is one letter followed by digits only. NumberStyles.None rejects signs and
            // whitespace, so "b-1", "b 1" or a bare "b" all give null instead of throwing.
            if (hop.Length < 2 || !int.TryParse(hop.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var idx))
                return null;
            // Hops must follow the order b, then r, c, p, with d allowed after any element. A hop
            // out of order or past the end makes the whole anchor resolve to null.
            current = hop[0] switch
            {
                'b' when current is null => Blocks(body).ElementAtOrDefault(idx),
                'r' when current is Table tab => tab.Elements<TableRow>().ElementAtOrDefault(idx),
                'c' when current is TableRow row => row.Elements<TableCell>().ElementAtOrDefault(idx),
                'p' when current is TableCell cell => cell.Elements<Paragraph>().ElementAtOrDefault(idx),
                'd' when current is not null => current.Descendants<Drawing>().ElementAtOrDefault(idx),
                _ => null,
            };
            if (current is null) return null;
        }
        return current;
    }

    /// <summary>Blocos de topo como no índice (<c>b0…</c>): parágrafos e tabelas, por ordem.</summary>
    public static IReadOnlyList<OpenXmlElement> Blocks(Body body)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        // Only paragraphs and tables count as blocks. Section properties and any other top-level
        // elements are skipped, so the b-numbers match Outline.
        return body.ChildElements.Where(e => e is Paragraph or Table).ToList();
    }

    /// <summary>
    /// Resumo navegável do corpo, pela mesma ordem do <see cref="Resolve(Body,string)" />
    /// (logo as âncoras mostradas são resolvíveis). Uma linha por parágrafo/imagem/tabela;
    /// parágrafo do corpo sem texto nem imagem fica marcado <em>em branco</em>; dentro das
    /// tabelas fica de fora. O sufixo do desenho diz o tamanho em cm. A formatação
    /// relevante do parágrafo vai em chaves: alinhamento, lista, negrito.
    /// </summary>
    /// <param name="body">Corpo do documento.</param>
    public static string Outline(Body body)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        var sb = new StringBuilder();
        var blocks = Blocks(body);
        for (var b = 0; b < blocks.Count; b++)
        {
            var anchor = $"b{b}";
            switch (blocks[b])
            {
                case Paragraph p:
                    AppendParagraph(sb, anchor, p);
                    break;
                case Table t:
                    AppendTable(sb, anchor, t);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Resumo do documento inteiro: o corpo e, a seguir, as secções de cabeçalho
    /// (<c>h0…</c>) e de rodapé (<c>f0…</c>); partes sem parágrafos ficam de fora.
    /// </summary>
    public static string Outline(WordprocessingDocument doc)
    {
        System.ArgumentNullException.ThrowIfNull(doc);
        var main = doc.MainDocumentPart;
        var body = main?.Document?.Body;
        // A package without a main part or a body gives an empty outline rather than an error.
        if (main is null || body is null)
            return string.Empty;
        var sb = new StringBuilder();
        sb.Append(Outline(body));
        AppendHeaderFooterSections(sb, "## CABEÇALHO", "h", main.HeaderParts.Select(h => (OpenXmlElement?)h.Header));
        AppendHeaderFooterSections(sb, "## RODAPÉ", "f", main.FooterParts.Select(f => (OpenXmlElement?)f.Footer));
        return sb.ToString();
    }

    private static void AppendHeaderFooterSections(StringBuilder sb, string title, string prefix, IEnumerable<OpenXmlElement?> roots)
    {
        var index = 0;
        foreach (var root in roots)
        {
            if (root is null)
            {
                // The index advances even for parts that are skipped. This keeps "h2" or "f2"
                // equal to the part's position in HeaderParts or FooterParts, which is what
                // HeaderFooterRoot looks up.
                index++;
                continue;
            }
            // Only paragraphs that are direct children are listed. Tables inside a header or
            // footer get no lines here.
            var paragraphs = root.ChildElements.OfType<Paragraph>().ToList();
            if (paragraphs.Count == 0)
            {
                index++;
                continue;
            }
            sb.Append(title).Append(" (").Append(prefix).Append(index).AppendLine(")");
            for (var p = 0; p < paragraphs.Count; p++)
                AppendParagraph(sb, $"{prefix}{index}.p{p}", paragraphs[p]);
            index++;
        }
    }

    private static void AppendParagraph(StringBuilder sb, string anchor, Paragraph p)
    {
        var text = p.InnerText;
        var drawings = p.Descendants<Drawing>().ToList();
        sb.Append(anchor).Append(" [p]");
        AppendFlags(sb, p);
        if (text.Length > 0)
            sb.Append(" \"").Append(Truncate(text)).Append('"');
        else if (drawings.Count == 0)
            sb.Append(" (linha em branco)");
        sb.AppendLine();
        for (var d = 0; d < drawings.Count; d++)
            sb.Append(anchor).Append(".d").Append(d).Append(" [imagem").Append(SizeOf(drawings[d])).AppendLine("]");
    }

    private static void AppendTable(StringBuilder sb, string anchor, Table t)
    {
        var rows = t.Elements<TableRow>().ToList();
        // The column count comes from the first row only. Rows with a different number of cells
        // are still listed cell by cell.
        var columns = rows.Count > 0 ? rows[0].Elements<TableCell>().Count() : 0;
        sb.Append(anchor).Append(" [tabela ").Append(rows.Count).Append('x').Append(columns).AppendLine("]");
        for (var r = 0; r < rows.Count; r++)
        {
            var cols = rows[r].Elements<TableCell>().ToList();
            for (var c = 0; c < cols.Count; c++)
            {
                var paragraphs = cols[c].Elements<Paragraph>().ToList();
                for (var q = 0; q < paragraphs.Count; q++)
                {
                    var text = paragraphs[q].InnerText;
                    var drawings = paragraphs[q].Descendants<Drawing>().ToList();
                    // Empty cell paragraphs are left out, but q still counts them. The anchors
                    // shown therefore still match cell.Elements<Paragraph>() in Resolve.
                    if (text.Length == 0 && drawings.Count == 0)
                        continue;
                    var cellAnchor = $"{anchor}.r{r}.c{c}.p{q}";
                    sb.Append(cellAnchor).Append(" [p]");
                    AppendFlags(sb, paragraphs[q]);
                    if (text.Length > 0)
                        sb.Append(" \"").Append(Truncate(text)).Append('"');
                    sb.AppendLine();
                    for (var d = 0; d < drawings.Count; d++)
                        sb.Append(cellAnchor).Append(".d").Append(d).Append(" [imagem").Append(SizeOf(drawings[d])).AppendLine("]");
                }
            }
        }
    }

    private static void AppendFlags(StringBuilder sb, Paragraph p)
    {
        var flags = new List<string>();
        var justification = p.ParagraphProperties?.Justification?.Val?.Value;
        // Left is treated as the default and gets no flag. Any value other than Center or Right is
        // shown as "justificado".
        if (justification is { } j && j != JustificationValues.Left)
            flags.Add(j == JustificationValues.Center ? "centro" : j == JustificationValues.Right ? "direita" : "justificado");
        if (p.ParagraphProperties?.NumberingProperties is not null)
            flags.Add("lista");
        // A Bold element with no Val means bold is on. Only run properties of direct child runs
        // are checked, not formatting that comes from styles.
        if (p.Elements<Run>().Any(r => r.RunProperties?.Bold is { } bold && (bold.Val is null || bold.Val.Value)))
            flags.Add("negrito");
        if (flags.Count > 0)
            sb.Append(" {").Append(string.Join(',', flags)).Append('}');
    }

    private static string SizeOf(Drawing d)
    {
        var extent = d.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
        // If the extent or either dimension is missing, the size suffix is left out.
        if (extent?.Cx?.Value is not { } cx || extent.Cy?.Value is not { } cy)
            return string.Empty;
        // Extents are in EMU, with 360000 per cm. For example, 1800000 x 900000 gives "
        // 5.0x2.5cm". The invariant culture keeps the decimal point a dot.
        return string.Create(CultureInfo.InvariantCulture, $" {cx / 360000d:0.0}x{cy / 360000d:0.0}cm");
    }

    private static string Truncate(string text) =>
        text.Length > 4000 ? text.Substring(0, 4000) + "…" : text;
}

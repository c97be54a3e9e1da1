using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using GraphicFrame = DocumentFormat.OpenXml.Presentation.GraphicFrame;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;

namespace BribeTo.Extraction;

/// <summary>
/// Regras compartilhadas de indexação de PPTX: ordem dos slides, âncoras e
/// outline no mesmo walk.
/// </summary>
public static class PptxStructureIndexer
{
    /// <summary>``presentation.xml`` é a ordem oficial dos slides (outra ordem
    /// desalinharia índice com slide).</summary>
    public static IReadOnlyList<SlidePart> OrderedSlides(PresentationPart presentationPart)
    {
        ArgumentNullException.ThrowIfNull(presentationPart);
        var ordered = new List<SlidePart>();
        var idList = presentationPart.Presentation?.SlideIdList;
        if (idList is null)
            return ordered;
        foreach (var id in idList.Elements<SlideId>())
        {
            var relId = id.RelationshipId?.Value;
            // Ids with no relationship, or that point at something other than a slide, are
            // skipped, so later slides shift down and indexes stay dense.
            if (relId is not null
                && presentationPart.TryGetPartById(relId, out var related) && related is SlidePart part)
                ordered.Add(part);
        }
        return ordered;
    }

    /// <summary>Shapes do ``p:cSld/p:spTree`` em DOCUMENT ORDER, omitindo só
    /// descritivos sem ancoragem legível (nvPr, etc.). A ordem real do slide,
    /// não algum agrupamento por tipo — o índice tem que casar com o que o LLM
    /// lê no outline, e outline com agrupamento mentiria a posição dos shapes.</summary>
    public static IReadOnlyList<OpenXmlElement> Shapes(SlidePart slide)
    {
        ArgumentNullException.ThrowIfNull(slide);
        var tree = slide.Slide?.CommonSlideData?.ShapeTree;
        return tree is null
            ? new List<OpenXmlElement>()
            : tree.ChildElements
                  .Where(e => e is Shape or Picture or GraphicFrame)
                  .ToList();
    }

    /// <summary>Separa o prefixo de slide do resto: ``s0.sh2`` → (0, ``sh2``).</summary>
    public static (int SlideIndex, string Remainder) SplitSlide(string anchor)
    {
        // A malformed anchor yields slide -1, which never matches a real slide index.
        if (string.IsNullOrEmpty(anchor) || anchor[0] != 's')
            return (-1, string.Empty);
        var dot = anchor.IndexOf('.');
        // NumberStyles.None rejects signs, spaces and separators, so "s-1" or "s 0" fail here
        // instead of yielding a negative or padded index.
        if (!int.TryParse((dot < 0 ? anchor : anchor[..dot]).AsSpan(1),
                          NumberStyles.None, CultureInfo.InvariantCulture,
                          out var idx))
            return (-1, string.Empty);
        return (idx, dot < 0 ? string.Empty : anchor[(dot + 1)..]);
    }

    /// <summary>``null`` = alvo não resolvido — o chamador decide; outro tipo
    /// de shape ou descendente consumiria o índice em silêncio.</summary>
    public static OpenXmlElement? ResolveInSlide(SlidePart slide, string rest)
    {
        // An empty remainder addresses the slide itself, so "s0" resolves to the slide root.
        if (string.IsNullOrEmpty(rest))
            return slide.Slide;

        OpenXmlElement? current = null;
        foreach (var seg in rest.Split('.'))
        {
            var (word, index) = SplitSeg(seg);
            if (index < 0)
                return null;
            OpenXmlElement? next = (word, current) switch
            {
                ("sh", null) => Shapes(slide).ElementAtOrDefault(index),
                ("p", Shape sp) => sp.TextBody?.Elements<Paragraph>().ElementAtOrDefault(index),
                ("p", TableCell cell) => cell.TextBody?.Elements<Paragraph>().ElementAtOrDefault(index),
                ("r", GraphicFrame gf) when TableOf(gf) is { } tbl
                    => tbl.Elements<TableRow>().ElementAtOrDefault(index),
                ("c", TableRow row) => row.Elements<TableCell>().ElementAtOrDefault(index),
                _ => null,
            };
            if (next is null)
                return null;
            current = next;
        }
        return current;
    }

    private static (string Word, int Index) SplitSeg(string seg)
    {
        int i = 0;
        while (i < seg.Length && char.IsLetter(seg[i]))
            i++;
        return i > 0
               && int.TryParse(seg.AsSpan(i), NumberStyles.None, CultureInfo.InvariantCulture,
                               out var n)
            ? (seg[..i], n)
            : (string.Empty, -1);
    }

    public static Table? TableOf(GraphicFrame frame)
        => frame.Graphic?.GraphicData?.GetFirstChild<Table>();

    /// <summary>Outline para o LLM no MESMO walk deste namespace. Texto recebe
    /// presença e conteúdo (com teto); cada imagem recebe o tamanho, que a
    /// distingue (logo bate pequeno).</summary>
    public static string Outline(PresentationPart presentationPart)
    {
        var sb = new StringBuilder();
        var slides = OrderedSlides(presentationPart);
        for (var slideIndex = 0; slideIndex < slides.Count; slideIndex++)
        {
            sb.Append('s').Append(slideIndex).AppendLine(" [slide]");
            var shapes = Shapes(slides[slideIndex]);
            for (var shapeIndex = 0; shapeIndex < shapes.Count; shapeIndex++)
            {
                var anchor = $"s{slideIndex}.sh{shapeIndex}";
                switch (shapes[shapeIndex])
                {
                    case Shape sp:
                        AppendTextShape(sb, anchor, sp);
                        break;
                    case Picture pic:
                        sb.Append(anchor).Append(" [imagem").Append(SizeOf(pic)).AppendLine("]");
                        break;
                    case GraphicFrame gf when TableOf(gf) is { } tbl:
                        AppendTable(sb, anchor, tbl);
                        break;
                    // Other shape kinds, and frames without a table, still consume a shape index
                    // but print nothing, so gaps in "sh" numbers are expected.
                    default:
                        break;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>Texto é só PRESENÇA pro LLM. Parágrafos vazios são omitidos.</summary>
    private static void AppendTextShape(StringBuilder sb, string anchor, Shape sp)
    {
        var paragraphs = (sp.TextBody?.Elements<Paragraph>().ToList()) ?? new List<Paragraph>();
        for (var pi = 0; pi < paragraphs.Count; pi++)
        {
            var text = paragraphs[pi].InnerText;
            // Empty paragraphs are skipped but keep their index, so a listed ".p2" still names the
            // third paragraph.
            if (text.Length == 0)
                continue;
            sb.Append(anchor).Append(".p").Append(pi)
              .Append(" [texto] \"").Append(Truncate(text)).AppendLine("\"");
        }
    }

    private static void AppendTable(StringBuilder sb, string anchor, Table table)
    {
        var rows = table.Elements<TableRow>().ToList();
        // The column count comes from the first row only; an empty table reports 0x0 and later
        // rows with more cells still list their extra cells.
        var cols = rows.Count > 0 ? rows[0].Elements<TableCell>().Count() : 0;
        sb.Append(anchor).Append(" [tabela ").Append(rows.Count).Append('x')
          .Append(cols).AppendLine("]");
        for (var ri = 0; ri < rows.Count; ri++)
        {
            var cells = rows[ri].Elements<TableCell>().ToList();
            for (var ci = 0; ci < cells.Count; ci++)
            {
                var paragraphs = cells[ci].TextBody?.Elements<Paragraph>().ToList() ?? new List<Paragraph>();
                for (var pi = 0; pi < paragraphs.Count; pi++)
                {
                    var text = paragraphs[pi].InnerText;
                    // Each non-empty paragraph of the cell is outlined under its own ".pN", the
                    // index ResolveInSlide resolves inside the cell.
                    if (text.Length == 0)
                        continue;
                    sb.Append(anchor).Append(".r").Append(ri).Append(".c").Append(ci)
                      .Append(".p").Append(pi).Append(" [texto] \"").Append(Truncate(text)).AppendLine("\"");
                }
            }
        }
    }

    private static string SizeOf(Picture pic)
    {
        var ext = pic.ShapeProperties?.Transform2D?.Extents;
        return ext?.Cx?.Value is { } cx && ext.Cy?.Value is { } cy
            ? string.Create(CultureInfo.InvariantCulture, $" {cx / 360000.0:0.0}x{cy / 360000.0:0.0}cm")
            : string.Empty;
    }

    private static string Truncate(string text)
        => text.Length > 4000 ? text[..4000] + "…" : text;
}

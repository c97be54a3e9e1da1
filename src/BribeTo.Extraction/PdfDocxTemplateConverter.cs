using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BribeTo.Domain.Abstractions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace BribeTo.Extraction;

/// <summary>
/// Converte o PDF de um formulário em um DOCX-molde: linhas de texto verbatim, faixas
/// sombreadas como células cinza, cabeçalho do topo da página e imagens embutidas.
/// A ordem de leitura é reconstruída das coordenadas.
/// </summary>
public sealed class PdfDocxTemplateConverter : IPdfTemplateConverter
{
    public int Version => 6;
    private const double EmuPerPoint = 12700d;
    // Altura da faixa do topo da página tratada como cabeçalho.
    private const double HeaderBandPt = 30d;

    // "Página X de N" do cabeçalho/rodapé (e rodapés-paginadores em forma de traço).
    private static readonly Regex PageMarkerRegex = new(
        @"^(?:\d{1,4}\s*/\s*\d{1,4}|p[áa]g(?:ina)?\.?\s*\d{1,4}(?:\s*(?:de|of|/)\s*\d{1,4})?|page\s*\d{1,4}(?:\s*of\s*\d{1,4})?|folha\s*\d{1,4}(?:\s*(?:de|/)\s*\d{1,4})?|[-–—]\s*\d{1,4}\s*[-–—])$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LoneNumberRegex = new(@"^\d{1,4}$", RegexOptions.Compiled);

    private sealed record Segment(string Text, double Left, double Right, bool Shaded);

    private sealed record TextLine(
        IReadOnlyList<Segment> Segments,
        double FontSize,
        bool Bold,
        bool Centered,
        double Top,
        double Bottom,
        double PageWidth)
    {
        public string Text => string.Join(" ", Segments.Select(s => s.Text));
        public bool Shaded => Segments.Any(s => s.Shaded);
    }

    private sealed record PlacedImage(byte[] Data, bool IsPng, double WidthPt, double HeightPt, double Top);

    public bool TryConvert(string pdfPath, string outputDocxPath)
    {
        try
        {
            using var pdf = PdfDocument.Open(pdfPath);
            using var docx = WordprocessingDocument.Create(outputDocxPath, WordprocessingDocumentType.Document);
            var main = docx.AddMainDocumentPart();
            var body = new Body();
            main.Document = new Document(body);
            var headerLines = new List<TextLine>();
            uint drawingId = 1;
            Page? first = null;
            foreach (var page in pdf.GetPages())
            {
                if (IsScannedPage(page)) continue;
                // O cabeçalho se repete em toda página: só o da primeira vira o header do DOCX.
                foreach (var item in ReadingOrder(page, first is null ? headerLines : null))
                {
                    var previous = body.LastChild;
                    if (item is TextLine line) AppendLine(body, line);
                    else AppendImageBand(main, body, (List<PlacedImage>)item, ref drawingId);
                    if (previous is Table && body.LastChild is Table) body.InsertAfter(TableSeparator(), previous);
                }
                first ??= page;
            }
            if (first is null) throw new InvalidOperationException("PDF sem páginas de texto.");

            var section = new SectionProperties(new DocumentFormat.OpenXml.Wordprocessing.PageSize
            {
                Width = (uint)(first.Width * 20), Height = (uint)(first.Height * 20),
            });
            if (headerLines.Count > 0)
                section.PrependChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = BuildHeaderPart(main, headerLines) });
            body.AppendChild(section);
            main.Document.Save();
            return true;
        }
        catch (Exception)
        {
            try { File.Delete(outputDocxPath); } catch (IOException) { }
            return false;
        }
    }

    // ------------------------------ Classificação ------------------------------

    // Página digitalizada: uma imagem cobre quase toda a página e quase não há texto.
    private static bool IsScannedPage(Page page)
    {
        var pageArea = page.Width * page.Height;
        // A page counts as scanned only when one image covers at least 85% of its area and it has
        // fewer than 80 characters of text.
        var bigImage = page.GetImages().Any(i => i.Bounds.Width * i.Bounds.Height >= pageArea * 0.85);
        return bigImage && page.Text.Trim().Length < 80;
    }

    // ------------------------------ Leitura do PDF ------------------------------

    /// Retângulos PREENCHIDOS de altura de faixa (4–45 pt), vindos do ExperimentalAccess
    /// (caminhos vetoriais com preenchimento).
    private static IReadOnlyList<PdfRectangle> FilledBands(Page page)
    {
        var bands = new List<PdfRectangle>();
        try
        {
            foreach (var p in page.ExperimentalAccess.Paths)
            {
                if (!p.IsFilled) continue;
                var bb = p.GetBoundingRectangle();
                if (bb is null) continue;
                var r = bb.Value;
                var h = r.Height;
                // The 4 to 45 pt height range keeps thin rules and large boxes out, and the width
                // test drops small filled shapes such as bullets.
                if (h > 4 && h < 45 && r.Width > HeaderBandPt) bands.Add(r);
            }
        }
        catch (Exception)
        {
            // caminhos exóticos podem falhar no wrapper — a página segue sem faixas.
        }
        return bands;
    }

    private static TextLine ToLine(List<Word> words, double pageWidth, IReadOnlyList<PdfRectangle> fills)
    {
        // The line's words were gathered by bottom edge; they are read left to right, so a word
        // with descenders (a lower bottom) does not move ahead of its left neighbours.
        words.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
        var lettersList = words.SelectMany(w => w.Letters).ToList();
        // With no letters the size falls back to 10 pt.
        var fontSize = lettersList.Count > 0 ? lettersList.Average(l => l.PointSize) : 10d;
        var bold = lettersList.Count > 0 &&
                   lettersList.Count(l => l.FontName?.Contains("bold", StringComparison.OrdinalIgnoreCase) == true)
                   > lettersList.Count / 2;
        var top = words.Max(w => w.BoundingBox.Top);
        var bottom = words.Min(w => w.BoundingBox.Bottom);
        var mid = (top + bottom) / 2;
        // Gap de célula: acima disso (≥ 14 pt) são segmentos independentes —
        // cada um ocupará a própria célula, na posição horizontal REAL do PDF.
        var gapThreshold = Math.Max(14d, fontSize * 2.2);

        var segments = new List<Segment>();
        var seg = new List<Word> { words[0] };
        // A segment is shaded when the line's vertical middle falls inside a fill, with 1 pt of
        // slack, and the segment overlaps it horizontally.
        bool ShadedAt(double l, double r) => fills.Any(f =>
            mid >= f.Bottom - 1 && mid <= f.Top + 1 && r >= f.Left && l <= f.Right);
        void Flush()
        {
            var l = seg[0].BoundingBox.Left;
            var r = seg[^1].BoundingBox.Right;
            segments.Add(new Segment(string.Join(' ', seg.Select(w => w.Text)), l, r, ShadedAt(l, r)));
        }
        for (var i = 1; i < words.Count; i++)
        {
            var gap = words[i].BoundingBox.Left - seg[^1].BoundingBox.Right;
            if (gap > gapThreshold) { Flush(); seg = new List<Word>(); }
            seg.Add(words[i]);
        }
        Flush();

        // Título CENTRADO — só como segmento ÚNICO (sem gaps), com o centro da linha
        // próximo ao centro da página e afastado da margem esquerda.
        var minL = words.Min(w => w.BoundingBox.Left);
        var maxR = words.Max(w => w.BoundingBox.Right);
        // A line with gaps is never centered, because its cells already carry their real
        // horizontal positions; the 15% left-margin test keeps a wide left-aligned line from
        // passing as centered.
        var centered = segments.Count == 1 &&
                       Math.Abs((minL + maxR) / 2 - pageWidth / 2) < pageWidth * 0.06 &&
                       minL > pageWidth * 0.15;
        return new TextLine(segments, fontSize, bold, centered, top, bottom, pageWidth);
    }

    /// Ordem de leitura da página: linhas de texto e faixas de imagens numa só sequência,
    /// de cima para baixo. As linhas da faixa do topo vão para collectHeader (se dado) e
    /// saem do corpo; marcadores de página são removidos das linhas do rodapé.
    private static IEnumerable<object> ReadingOrder(Page page, List<TextLine>? collectHeader)
    {
        var fills = FilledBands(page);
        var lines = new List<TextLine>();
        // Palavras agrupadas em linhas pela proximidade vertical ao PRIMEIRO word da linha.
        var wordGroups = page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom)
            .ThenBy(w => w.BoundingBox.Left).ToList();
        var cur = new List<Word>();
        foreach (var w in wordGroups)
        {
            // Each word is compared to the first word of the current line, not the previous one,
            // so a line cannot drift downward word by word; the tolerance is 60% of that word's
            // height, but never below 3 pt.
            if (cur.Count > 0 && Math.Abs(cur[0].BoundingBox.Bottom - w.BoundingBox.Bottom) >
                Math.Max(3d, cur[0].BoundingBox.Height * 0.6))
            {
                lines.Add(ToLine(cur, page.Width, fills));
                cur = new List<Word>();
            }
            cur.Add(w);
        }
        if (cur.Count > 0) lines.Add(ToLine(cur, page.Width, fills));

        // Cabeçalho (faixa do topo): coletado à parte e removido mais adiante do corpo.
        var headerCut = page.Height - HeaderBandPt;
        if (collectHeader is not null)
            foreach (var ln in lines.Where(l => l.Top >= headerCut))
                collectHeader.Add(ln);
        // Marcadores (Página X/N, número isolado) saem das linhas do rodapé.
        for (var li = 0; li < lines.Count; li++)
        {
            // Only lines whose top is within 60 pt of the page bottom are searched for page
            // markers, so a number in the body text is kept.
            if (lines[li].Top > 60) continue;
            var loneSegment = lines[li].Segments.Count == 1;
            // A bare number is removed only when it is the line's sole segment, so a number in a
            // table cell next to other text stays.
            var kept = lines[li].Segments.Where(s => !PageMarkerRegex.IsMatch(s.Text.Trim()) &&
                                                     (!loneSegment || !LoneNumberRegex.IsMatch(s.Text.Trim()))).ToList();
            if (kept.Count != lines[li].Segments.Count)
                lines[li] = lines[li] with { Segments = kept };
        }
        // Header lines are removed here, after they have been collected above, and so are footer
        // lines left empty by marker removal.
        lines.RemoveAll(l => l.Top >= headerCut || l.Segments.Count == 0);

        // Imagens da página: PNG decodificado ou bytes crus; imagens na mesma altura
        // formam uma faixa (lado a lado).
        var placed = new List<List<PlacedImage>>();
        foreach (var img in page.GetImages().OrderByDescending(i => i.Bounds.Top).ThenBy(i => i.Bounds.Left))
        {
            byte[]? png = null;
            // When PNG decoding fails, the raw stream bytes are embedded and later tagged as JPEG;
            // images with no bytes are skipped.
            var isPng = img.TryGetPng(out var decoded);
            if (isPng && decoded is not null) png = decoded;
            else
            {
                var raw = img.RawBytes.ToArray();
                if (raw.Length > 0) png = raw;
            }
            if (png is null) continue;
            var pi = new PlacedImage(png, isPng, img.Bounds.Width, img.Bounds.Height, img.Bounds.Top);
            // An image joins the first band whose top is within half that band's first image
            // height; e.g. a 100 pt tall image at top 500 takes images with top between 450 and
            // 550, so side-by-side images with slightly different tops still share one row.
            var band = placed.FirstOrDefault(b => Math.Abs(b[0].Top - pi.Top) < b[0].HeightPt * 0.5);
            if (band is null) placed.Add(new List<PlacedImage> { pi });
            else band.Add(pi);
        }

        // TEXTO e IMAGENS em UMA lista ordenada por Top.
        var items = new List<(double Top, object Item)>();
        // Lines that become empty after marker removal are skipped; each image band is placed by
        // the top of its first image.
        items.AddRange(lines.Where(l => l.Text.Length > 0).Select(l => (l.Top, (object)l)));
        items.AddRange(placed.Select(b => (b[0].Top, (object)b)));
        // PDF y grows upward, so sorting by descending Top gives top-to-bottom reading order.
        return items.OrderByDescending(i => i.Top).Select(i => i.Item);
    }

    // ------------------------------ Montagem do DOCX ------------------------------

    /// Parágrafo separador mínimo entre tabelas consecutivas.
    private static Paragraph TableSeparator()
    {
        // Respiro MÍNIMO: altura exata de 20 twips (1 pt), sem espaço antes/depois.
        return new Paragraph(new ParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0", Line = "20", LineRule = LineSpacingRuleValues.Exact },
            new ParagraphMarkRunProperties(new FontSize { Val = "2" })));
    }

    /// Uma linha: parágrafo simples, ou tabela com uma célula por segmento na largura
    /// REAL que ocupa no PDF.
    private static void AppendLine(Body body, TextLine line)
    {
        // A single unshaded segment becomes a plain paragraph; any shading forces a table so the
        // grey can go inside a cell.
        if (line.Segments.Count == 1 && !line.Shaded)
        {
            body.AppendChild(BuildParagraph(line, line.Segments[0].Text));
            return;
        }
        var maxRight = line.PageWidth - 45;
        var grid = new TableGrid();
        var row = new TableRow();
        for (var i = 0; i < line.Segments.Count; i++)
        {
            var seg = line.Segments[i];
            // The last cell stretches to 45 pt short of the page's right edge, or 6 pt past its
            // own text if that reaches further, so the row spans the usable width.
            var nextLeft = i + 1 < line.Segments.Count ? line.Segments[i + 1].Left : Math.Max(maxRight, seg.Right + 6);
            // Points become twips at 20 per point; e.g. a segment from 72 to 200 pt gives 2560
            // twips, and 400 twips is the floor so a narrow cell still holds its text.
            var width = Math.Max(400, (int)((nextLeft - seg.Left) * 20));
            grid.AppendChild(new GridColumn { Width = width.ToString(CultureInfo.InvariantCulture) });
            var cell = new TableCell();
            var cellProps = new TableCellProperties(new TableCellWidth { Width = width.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa });
            if (seg.Shaded)
            {
                // Segmento sobre faixa preenchida: bg cinza DENTRO da célula.
                cellProps.AppendChild(new Shading
                { Val = ShadingPatternValues.Clear, Fill = "D9D9D9" });
            }
            cell.AppendChild(cellProps);
            cell.AppendChild(BuildParagraph(line, seg.Text));
            row.AppendChild(cell);
        }
        var table = new Table();
        table.AppendChild(new TableProperties(new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        table.AppendChild(grid);
        table.AppendChild(row);
        body.AppendChild(table);
    }

    private static Paragraph BuildParagraph(TextLine line, string text)
    {
        var p = new Paragraph();
        var paraProps = new ParagraphProperties(new SpacingBetweenLines { After = "40", LineRule = LineSpacingRuleValues.Auto });
        // Título CENTRADO como no PDF.
        if (line.Centered)
            paraProps.AppendChild(new Justification { Val = JustificationValues.Center });
        p.AppendChild(paraProps);

        var rProps = new RunProperties();
        if (line.Bold)
            rProps.AppendChild(new Bold());
        // Word font size is given in half-points; e.g. 10.4 pt becomes 21, clamped to the range
        // 6–36 pt.
        var half = (int)Math.Round(line.FontSize * 2);
        half = Math.Clamp(half, 12, 72);
        rProps.AppendChild(new FontSize { Val = half.ToString(CultureInfo.InvariantCulture) });

        p.AppendChild(new Run(
            rProps,
            new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        return p;
    }

    /// Cabeçalho (AS IS): um parágrafo por linha da faixa do topo do PDF, em ordem de topo.
    private static string BuildHeaderPart(MainDocumentPart main, List<TextLine> headerLines)
    {
        var part = main.AddNewPart<HeaderPart>();
        var root = new Header();
        foreach (var ln in headerLines.OrderByDescending(l => l.Top))
        {
            // Header text uses a fixed 7.5 pt (15 half-points) with no space after, whatever size
            // it had in the PDF.
            root.AppendChild(new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0" }),
                new Run(new RunProperties(new FontSize { Val = "15" }),
                    new Text(ln.Text) { Space = SpaceProcessingModeValues.Preserve })));
        }
        part.Header = root;
        part.Header.Save();
        // The returned relationship id is what a section must reference for this header to show.
        return main.GetIdOfPart(part);
    }

    /// Faixa de imagens embutida no DOCX no tamanho que ocupa no PDF.
    private static void AppendImageBand(MainDocumentPart main, Body body, List<PlacedImage> band, ref uint drawingId)
    {
        if (band.Count == 1)
        {
            // drawingId increases on every image so each drawing in the document gets its own Id.
            body.AppendChild(new Paragraph(new Run(BuildImageDrawing(main, band[0], drawingId++))));
            return;
        }
        // Imagens lado a lado na MESMA linha: tabela SEM bordas com uma célula por imagem.
        var row = new TableRow();
        foreach (var img in band)
            row.AppendChild(new TableCell(new Paragraph(new Run(BuildImageDrawing(main, img, drawingId++)))));
        var table = new Table();
        table.AppendChild(new TableProperties(new TableBorders()));
        table.AppendChild(row);
        body.AppendChild(table);
    }

    private static Drawing BuildImageDrawing(MainDocumentPart main, PlacedImage img, uint id)
    {
        var contentType = img.IsPng ? ImagePartType.Png : ImagePartType.Jpeg;
        var imagePart = main.AddImagePart(contentType);
        using (var ms = new MemoryStream(img.Data))
            imagePart.FeedData(ms);

        // 12700 EMU per point, so a 72 pt wide image is 914400 EMU, keeping its size from the PDF.
        var cx = (long)(img.WidthPt * EmuPerPoint);
        var cy = (long)(img.HeightPt * EmuPerPoint);
        var relId = main.GetIdOfPart(imagePart);

        return new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.DocProperties { Id = id, Name = $"img{id}" },
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = id, Name = $"img{id}" },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0, Y = 0 },
                                    new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
    }
}

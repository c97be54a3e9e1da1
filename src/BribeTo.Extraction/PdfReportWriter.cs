/*
 * Turns report text into a PDF file with MigraDoc. Write first tries to parse the content as a
 * structured DocumentModel; if that fails, it uses ReportLayout's block list instead. Both paths
 * fill one section through the same AddParagraph/AddImage helpers. Attachment images that the
 * content never places are appended under a bold "Anexos" heading. The static constructor installs
 * the ImageSharp image source once, ahead of any rendering. The finished PDF is saved to a
 * temporary sibling file and then moved over the target path.
 */
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace BribeTo.Extraction;

/// <summary>Renders a report through MigraDoc (paragraphs, bold, italic, centre/justify alignment,
/// centimetre-sized images). <see cref="ReportLayout"/> tokens are turned into real figures.</summary>
public sealed class PdfReportWriter : IReportWriter
{
    // Image width cap; smaller images keep their natural size.
    private const double MaxWidthCm = 14.0;

    /// <summary>
    /// Runs once before any instance is used, so images are loaded through ImageSharp before the
    /// first document renders.
    /// </summary>
    static PdfReportWriter() => ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();

    public string Extension => ".pdf";

    /// <summary>
    /// attachmentImages may be null, which means no images. Relative paths are resolved against the
    /// current directory before any folder is created.
    /// </summary>
    public void Write(string path, string content, IReadOnlyList<string>? attachmentImages = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);

        // The parent folder is created only when the full path has a directory part.
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        if (!String.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        MigraDocCore.DocumentObjectModel.Document document = new();
        Section section = document.AddSection();

        // A null result from TryParse means the content is not a structured document. Style
        // defaults are applied only on the structured path.
        var model = DocumentModel.TryParse(content);
        if (model is not null)
        {
            ApplyDefaults(document, model.Defaults);
            BuildFromModel(section, model, attachmentImages);
        }
        else
        {
            // Not a structured document: fall back to the token layout (salvaging text from JSON-looking outputs).
            string text = DocumentModel.LooksLikeJson(content) ? DocumentModel.SalvageText(content) : content;
            BuildFromText(section, text, attachmentImages);
        }

        // RenderDocument must run before PdfDocument is read, because the layout is produced by
        // this call.
        PdfDocumentRenderer renderer = new() { Document = document };
        renderer.RenderDocument();

        // Write to a sibling .tmp then move, so a monitored folder sees the file only once complete.
        string tmp = full + ".tmp";
        renderer.PdfDocument.Save(tmp);
        // overwrite: true replaces an existing report, and the .tmp file is left behind only if
        // Save throws.
        File.Move(tmp, full, overwrite: true);
    }

    /// <summary>
    /// Images go where their tokens appear, and text blocks become plain unformatted paragraphs.
    /// </summary>
    private static void BuildFromText(Section section, string content, IReadOnlyList<string>? attachmentImages)
    {
        ReportLayout layout = ReportLayout.Build(content, attachmentImages);

        foreach (ReportBlock block in layout.Blocks)
        {
            if (block is ImageBlock img)
            {
                AddImage(section, img.Path);
                continue;
            }
            if (block is TextBlock text)
                section.AddParagraph(text.Text);
        }

        // UnreferencedImages holds attachments that the text never referenced, so each is shown
        // once at the end.
        if (layout.UnreferencedImages.Count > 0)
        {
            section.AddParagraph("Anexos").Format.Font.Bold = true;
            foreach (string extra in layout.UnreferencedImages)
                AddImage(section, extra);
        }
    }

    /// <summary>Defaults applied at the document level; absent ones keep MigraDoc's defaults.</summary>
    private static void ApplyDefaults(MigraDocCore.DocumentObjectModel.Document document, DocDefaults? defaults)
    {
        // Each setting is applied only when present, so a partial DocDefaults changes just those
        // values on the Normal style.
        if (defaults is null) return;
        var style = document.Styles["Normal"];
        if (style is null) return;
        string? font = defaults.Font;
        if (font is not null) style.Font.Name = font;
        double? size = defaults.SizePt;
        if (size is not null) style.Font.Size = Unit.FromPoint(size.Value);
        double? space = defaults.SpaceAfterPt;
        if (space is not null) style.ParagraphFormat.SpaceAfter = Unit.FromPoint(space.Value);
    }

    /// <summary>
    /// The value must be exactly six hex digits with no prefix. For example, "1A2B3C" gives red 26,
    /// green 43 and blue 60. Any other length or a non-hex digit returns null, and the run keeps
    /// its default colour.
    /// </summary>
    private static Color? ParseColor(string? hex)
    {
        if (String.IsNullOrWhiteSpace(hex) || hex.Length != 6) return null;
        if (!UInt32.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint v))
            return null;
        return new Color((byte)(v >> 16 & 0xFF), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
    }

    private static void BuildFromModel(Section section, DocumentModel model, IReadOnlyList<string>? attachmentImages)
    {
        // map links image names used by blocks to attachment paths, and used records which paths
        // were placed so the "Anexos" section can skip them.
        Dictionary<string, string> map = DocImages.Map(attachmentImages);
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);

        foreach (DocBlock block in model.Blocks)
        {
            // A null or unknown Type falls through to the default case and renders as an ordinary
            // paragraph.
            switch (block.Type?.ToLowerInvariant())
            {
                case "image":
                    if (block.Image is not null && map.TryGetValue(block.Image, out string? path))
                    {
                        AddImage(section, path);
                        used.Add(path);
                    }
                    break;
                case "heading":
                    AddParagraph(section, block.Runs, block.Align, block.Indent, block.Level, block.IndentLeftPt, block.HangingPt);
                    break;
                // A table block without Rows, or a list block without Items, fails the when clause
                // and renders through the default paragraph branch.
                case "table" when block.Rows is { } rows:
                    AddTable(section, rows);
                    break;
                case "list" when block.Items is { } items:
                    // Numbering restarts at 1 for each list block.
                    int n = 1;
                    foreach (var itemRuns in items)
                    {
                        // Only Ordered == true gives "1. ", "2. " and so on; false or null gives a
                        // bullet. The prefix run has no formatting, and items get no alignment or
                        // indent.
                        var runs = new List<DocRun> { new($"{(block.Ordered == true ? $"{n++}. " : "• ")}") };
                        runs.AddRange(itemRuns);
                        AddParagraph(section, runs, null, null, null);
                    }
                    break;
                default:
                    AddParagraph(section, block.Runs, block.Align, block.Indent, null, block.IndentLeftPt, block.HangingPt);
                    break;
            }
        }

        // Attachments that no longer exist on disk are dropped here rather than passed to
        // AddImage.
        List<string> extra = (attachmentImages ?? Array.Empty<string>()).Where(i => File.Exists(i) && !used.Contains(i)).ToList();
        if (extra.Count > 0)
        {
            section.AddParagraph("Anexos").Format.Font.Bold = true;
            foreach (string e in extra) AddImage(section, e);
        }
    }

    /// <summary>
    /// Paragraph-level settings (alignment, shading, indent) are applied before any runs are added.
    /// </summary>
    private static void AddParagraph(Section section, IReadOnlyList<DocRun>? runs, string? align, int? indent, int? headingLevel, double? leftPt = null, double? hangingPt = null)
    {
        Paragraph para = section.AddParagraph();
        ParagraphAlignment? a = Align(align);
        if (a is not null) para.Format.Alignment = a.Value;

        // Shading needs every run to share one highlight, and it colours the whole paragraph. A
        // highlight name that ShadingColor does not know is ignored.
        string? hl = SharedHighlight(runs);
        if (hl is not null) { var c = ShadingColor(hl); if (c is not null) para.Format.Shading.Color = c.Value; }

        // Explicit point indents take precedence over the level-based indent. hangingPt becomes a
        // negative first-line indent, so the first line starts left of the body.
        if ((leftPt is > 0) || (hangingPt is > 0))
        {
            if (leftPt is { } l && l > 0) para.Format.LeftIndent = Unit.FromPoint(l);
            if (hangingPt is { } h && h > 0) para.Format.FirstLineIndent = Unit.FromPoint(-h);
        }
        else if (indent is > 0)
            para.Format.FirstLineIndent = Unit.FromCentimeter(0.75 * indent.Value);

        bool heading = headingLevel is > 0;
        // A heading makes every run bold. Levels 1–3 map to 16, 14 and 13 pt, and any level of 4
        // or more gives 12 pt.
        double? headingSize = headingLevel switch { 1 => 16, 2 => 14, 3 => 13, >= 4 => 12, _ => null };

        foreach (DocRun r in runs ?? Array.Empty<DocRun>())
        {
            FormattedText ft = para.AddFormattedText(r.Text);
            ft.Bold = r.Bold || heading;
            ft.Italic = r.Italic;
            if (r.Underline) ft.Underline = MigraDocCore.DocumentObjectModel.Underline.Single;
            if (r.Font is not null) ft.Font.Name = r.Font;
            // A run's own SizePt overrides the heading size.
            if (r.SizePt is { } sz) ft.Size = Unit.FromPoint(sz);
            else if (headingSize is { } hs) ft.Size = Unit.FromPoint(hs);
            Color? c = ParseColor(r.Color);
            if (c is not null) ft.Color = c.Value;
        }
    }

    private static void AddTable(Section section, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // The widest row sets the column count, so an empty table, or one whose rows are all
        // empty, adds nothing.
        int cols = rows.Count > 0 ? rows.Max(r => r.Count) : 0;
        if (cols == 0) return;
        MigraDocCore.DocumentObjectModel.Tables.Table table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.5);
        // The 14 cm width is split evenly, so three columns are about 4.67 cm each.
        double w = MaxWidthCm / cols;
        for (int c = 0; c < cols; c++) table.AddColumn(Unit.FromCentimeter(w));
        foreach (IReadOnlyList<string> row in rows)
        {
            MigraDocCore.DocumentObjectModel.Tables.Row r = table.AddRow();
            // Rows shorter than the widest one are padded with empty cells, and null cells become
            // empty text.
            for (int c = 0; c < cols; c++)
                r.Cells[c].AddParagraph(c < row.Count ? row[c] ?? "" : "");
        }
    }

    private static string? SharedHighlight(IReadOnlyList<DocRun>? runs)
    {
        if (runs is null || runs.Count == 0) return null;
        // Highlights are compared after trimming and lowercasing, so " Yellow" and "yellow" match.
        string? first = runs[0].Highlight?.Trim().ToLowerInvariant();
        if (String.IsNullOrEmpty(first)) return null;
        return runs.All(r => String.Equals(r.Highlight?.Trim().ToLowerInvariant(), first, StringComparison.Ordinal)) ? first : null;
    }

    private static Color? ShadingColor(string highlight) => highlight switch
    {
        "yellow" => new Color(255, 255, 0),
        "red" => new Color(255, 199, 206),
        "green" => new Color(198, 239, 206),
        "cyan" => new Color(204, 236, 255),
        _ => null
    };

    /// <summary>
    /// Matching is case-insensitive, and null or an unknown value returns null, which leaves the
    /// style's alignment in place.
    /// </summary>
    private static ParagraphAlignment? Align(string? align) => (align?.ToLowerInvariant()) switch
    {
        "center" => ParagraphAlignment.Center,
        "justify" => ParagraphAlignment.Justify,
        "right" => ParagraphAlignment.Right,
        "left" => ParagraphAlignment.Left,
        _ => null
    };

    private static void AddImage(Section section, string path)
    {
        // A missing file is skipped silently.
        if (!File.Exists(path)) return;
        Image image = section.AddImage(ImageSource.FromFile(path));
        image.LockAspectRatio = true;

        // Cap natural (96-dpi) size at MaxWidthCm, but never upscale a small image.
        double widthCm = MaxWidthCm;
        // Width is converted at 96 dpi. An 800 px image would be about 21.2 cm and is capped at 14
        // cm, while a 300 px image stays about 7.9 cm. If the pixel width can't be read, the image
        // is set to the full 14 cm.
        if (ImageDimensions.TryRead(path, out int w, out _) && w > 0)
            widthCm = Math.Min(w / 96.0 * 2.54, MaxWidthCm);
        image.Width = Unit.FromCentimeter(widthCm);
    }
}

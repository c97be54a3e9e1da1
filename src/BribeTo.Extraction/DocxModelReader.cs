/*
 * Reads a .docx file with the Open XML SDK and turns its body into a flat list of document blocks:
 * paragraphs or headings with styled runs, tables as plain text grids, and image placeholders.
 * Read first works out document-wide defaults such as font, size, spacing, margins and page size,
 * so that each run keeps only the font and size that differ from them. A WordNumbering instance is
 * created once per Read call and carries list counters from one paragraph to the next, so
 * paragraphs must be read in document order. ReadImages walks the same top-level paragraphs and
 * pictures in the same order, so its slot names match the image blocks that Read emits.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;
using System.Globalization;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using DocDefaults = BribeTo.Domain.Documents.DocDefaults;
namespace BribeTo.Extraction;
public sealed partial class DocxModelReader : IModelDocumentReader
{
    /// <summary>
    /// With 567 twips per centimetre, a 1134-twip margin becomes 2.0 cm and a 1440-twip margin
    /// becomes 2.54 cm.
    /// </summary>
    private const double TwipsPerCm = 567.0;
    public bool CanRead(string path) =>
        Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase);
    public DocumentModel? Read(string path)
    {
        // Read returns null for a file without a .docx extension, a missing file, a package with
        // no body, or a body that yields no blocks at all.
        if (!CanRead(path) || !File.Exists(path)) return null;
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return null;
        var defaults = ReadDefaults(body, doc.MainDocumentPart);
        var numbering = new WordNumbering(doc.MainDocumentPart);
        var blocks = new List<DocBlock>();
        int imageCount = 0;
        // Only direct children of the body are visited, and anything that is neither a paragraph
        // nor a table adds no block.
        foreach (var element in body.ChildElements)
        {
            if (element is Paragraph p)
            {
                bool hasImage = false;
                // Each picture in the paragraph becomes its own image block, placed ahead of the
                // paragraph's text block, and numbering continues across the whole document.
                foreach (var _ in p.Descendants<Blip>())
                {
                    blocks.Add(new DocBlock { Type = "image", Image = SlotName(++imageCount) });
                    hasImage = true;
                }
                var block = ReadParagraph(p, defaults, numbering);
                // A paragraph that has only images contributes just its image blocks. An empty
                // paragraph with no image still adds an empty paragraph block, so blank lines are
                // kept.
                if (block.Runs is { Count: > 0 }) blocks.Add(block);
                else if (!hasImage) blocks.Add(new DocBlock { Type = "paragraph" });
            }
            else if (element is Table t)
                blocks.Add(ReadTable(t));
        }
        // The defaults are attached only when Meaningful accepts them; otherwise the model carries
        // null defaults.
        return blocks.Count > 0
            ? new DocumentModel(blocks) { Defaults = Meaningful(defaults) ? defaults : null }
            : null;
    }
    public IReadOnlyList<ModelImage> ReadImages(string path)
    {
        if (!CanRead(path) || !File.Exists(path)) return Array.Empty<ModelImage>();
        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart;
        var body = main?.Document?.Body;
        if (main is null || body is null) return Array.Empty<ModelImage>();
        var images = new List<ModelImage>();
        int slot = 0;
        // The walk covers the same top-level paragraphs in the same order as Read, so pictures
        // inside table cells get no slot in either method.
        foreach (var paragraph in body.ChildElements.OfType<Paragraph>())
        foreach (var blip in paragraph.Descendants<Blip>())
        {
            // The slot number goes up before the skip checks, so a picture without an embedded
            // image part still uses up its number, and the third picture is named vaga-3 in both
            // methods.
            slot++;
            var relId = blip.Embed?.Value;
            if (relId is null) continue;
            if (main.GetPartById(relId) is not ImagePart part) continue;
            using var stream = part.GetStream();
            using var buffer = new MemoryStream();
            // The bytes are copied into memory so the image data stays usable after the package is
            // disposed at the end of the method.
            stream.CopyTo(buffer);
            images.Add(new ModelImage(SlotName(slot), part.ContentType, buffer.ToArray()));
        }
        return images;
    }
    private static string SlotName(int n) => $"vaga-{n}";
    /// <summary>
    /// Counts each value across every paragraph, including paragraphs inside tables. The most
    /// frequent value wins, and the style part's docDefaults are used only when no paragraph sets
    /// that property.
    /// </summary>
    private static DocDefaults ReadDefaults(Body body, MainDocumentPart? main)
    {
        var fonts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var sizes = new Dictionary<string, int>(StringComparer.Ordinal);
        var spacing = new Dictionary<string, int>(StringComparer.Ordinal);
        var lines = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            var ln = paragraph.ParagraphProperties?.SpacingBetweenLines;
            if (ln?.After?.Value is { } after) Tally(spacing, after);
            // Line values are tallied only under the auto rule or when no rule is given, because
            // only then is Line measured in 240ths of a line rather than as a height in twips.
            if (ln?.Line?.Value is { } line && (ln.LineRule?.Value is null
                || ln.LineRule.Value == LineSpacingRuleValues.Auto)) Tally(lines, line);
            foreach (var run in paragraph.Elements<Run>())
            {
                if (run.RunProperties?.RunFonts?.Ascii?.Value is { } font) Tally(fonts, font);
                if (run.RunProperties?.FontSize?.Val?.Value is { } size) Tally(sizes, size);
            }
        }
        var docDefault = main?.StyleDefinitionsPart?.Styles?.DocDefaults;
        var baseStyle = docDefault?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        var paraDefault = docDefault?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        // The last sectPr that sits directly in the body is the section setting of the final
        // section, and page size and margins are read from it.
        var section = body.Elements<SectionProperties>().LastOrDefault();
        var pageSize = section?.GetFirstChild<PageSize>();
        var page = section?.GetFirstChild<PageMargin>();
        return new DocDefaults
        {
            Font = Dominant(fonts) ?? baseStyle?.RunFonts?.Ascii?.Value,
            SizePt = HalfPointToPt(Dominant(sizes) ?? baseStyle?.FontSize?.Val?.Value),
            SpaceAfterPt = TwipsToPt(Dominant(spacing) ?? paraDefault?.SpacingBetweenLines?.After?.Value),
            LineSpacing = LineMultipleOf(Dominant(lines) ?? paraDefault?.SpacingBetweenLines?.Line?.Value),
            PageSize = PageSizeNameOf(pageSize),
            MarginTopCm = TwipsToCm(page?.Top?.Value),
            MarginRightCm = TwipsToCm(page?.Right?.Value),
            MarginBottomCm = TwipsToCm(page?.Bottom?.Value),
            MarginLeftCm = TwipsToCm(page?.Left?.Value),
        };
    }
    /// <summary>
    /// A value of 360 gives 1.5 and 276 gives 1.15; a zero, negative or unparsable value gives
    /// null.
    /// </summary>
    private static double? LineMultipleOf(string? lineTwips) =>
        lineTwips is not null && double.TryParse(
                lineTwips, NumberStyles.Number, CultureInfo.InvariantCulture, out var t) && t > 0
            ? Math.Round(t / 240.0, 2)
            : null;
    private static double? TwipsToCm(long? twips) =>
        twips is > 0 ? Math.Round(twips.Value / TwipsPerCm, 2) : null;
    /// <summary>
    /// Only the page width is checked, with a tolerance of 40 twips. Any other width gives null,
    /// including a landscape page, whose width is the long side.
    /// </summary>
    private static string? PageSizeNameOf(PageSize? pageSize)
    {
        if (pageSize?.Width?.Value is not { } w) return null;
        if (Math.Abs((int)w - 12240) <= 40) return "Letter";
        if (Math.Abs((int)w - 11906) <= 40) return "A4";
        return null;
    }
    private static DocBlock ReadParagraph(
        Paragraph paragraph, DocDefaults defaults, WordNumbering numbering)
    {
        var props = paragraph.ParagraphProperties;
        var align = AlignOf(props?.Justification?.Val?.Value);
        // Only a positive first-line indent counts; a hanging indent is read separately below.
        var indent = IndentLevelOf(props?.Indentation?.FirstLine?.Value);
        var indentLeft = TwipsToPt(props?.Indentation?.Left?.Value);
        // An indent of zero or less is stored as null, so only real offsets reach the block.
        if (indentLeft is not > 0) indentLeft = null;
        var hanging = TwipsToPt(props?.Indentation?.Hanging?.Value);
        if (hanging is not > 0) hanging = null;
        var headingLevel = HeadingLevelOf(props?.ParagraphStyleId?.Val?.Value);
        // Resolve moves list counters forward as a side effect, so it runs exactly once for each
        // paragraph read.
        var numberingText = numbering.Resolve(props);
        var runs = new List<DocRun>();
        // The list label goes in as a plain, unformatted first run followed by a space.
        if (!string.IsNullOrEmpty(numberingText)) runs.Add(new DocRun(numberingText + " "));
        // Runs nested in a hyperlink, a tracked insertion or a field count too; runs of a text box
        // paragraph inside this one do not.
        foreach (var run in paragraph.Descendants<Run>().Where(r => r.Ancestors<Paragraph>().First() == paragraph))
        {
            // Only the run's w:t children are joined, so a run holding nothing but tabs or breaks
            // is skipped.
            var text = string.Concat(run.Elements<Text>().Select(t => t.Text));
            if (text.Length == 0) continue;
            var runProperties = run.RunProperties;
            var font = runProperties?.RunFonts?.Ascii?.Value;
            var size = HalfPointToPt(runProperties?.FontSize?.Val?.Value);
            var color = NormalizeColor(runProperties?.Color?.Val?.Value);
            // Font and size are set to null when they equal the document defaults; for example, a
            // 12 pt run in a 12 pt document carries no size.
            runs.Add(new DocRun(
                Text: text,
                Bold: IsOn(runProperties?.Bold),
                Italic: IsOn(runProperties?.Italic),
                Underline: runProperties?.Underline is { } u
                    && (u.Val?.Value is not { } uv || uv != UnderlineValues.None),
                Color: color,
                Font: string.Equals(font, defaults.Font, StringComparison.OrdinalIgnoreCase) ? null : font,
                SizePt: size == defaults.SizePt ? null : size));
        }
        if (headingLevel is > 0)
            return new DocBlock
            {
                Type = "heading", Level = headingLevel, Align = align,
                Indent = indent, IndentLeftPt = indentLeft, HangingPt = hanging,
                Runs = runs,
            };
        return new DocBlock
        {
            Type = "paragraph", Align = align, Indent = indent,
            IndentLeftPt = indentLeft, HangingPt = hanging, Runs = runs,
        };
    }
    /// <summary>
    /// Each cell becomes the InnerText of its direct paragraphs joined by newlines and trimmed.
    /// Formatting, list labels and images are dropped, and rows keep whatever number of cells they
    /// have.
    /// </summary>
    private static DocBlock ReadTable(Table table)
    {
        var rows = new List<IReadOnlyList<string>>();
        foreach (var row in table.Elements<TableRow>())
        {
            var cells = new List<string>();
            foreach (var cell in row.Elements<TableCell>())
                cells.Add(string.Join("\n", cell.Elements<Paragraph>().Select(p => p.InnerText)).Trim());
            rows.Add(cells);
        }
        return new DocBlock { Type = "table", Rows = rows };
    }
    private static void Tally(Dictionary<string, int> counts, string key) =>
        counts[key] = counts.GetValueOrDefault(key) + 1;
    /// <summary>
    /// An empty tally gives null, which lets the caller fall back to docDefaults; on a tie, the
    /// first maximum MaxBy meets wins.
    /// </summary>
    private static string? Dominant(Dictionary<string, int> counts) =>
        counts.Count == 0 ? null : counts.MaxBy(kv => kv.Value).Key;
    /// <summary>
    /// A toggle such as w:b is on when the element is present without a value, and off only when it
    /// is absent or explicitly false.
    /// </summary>
    private static bool IsOn(OnOffType? toggle) => toggle is not null && toggle.Val?.Value != false;
    /// <summary>
    /// Font sizes are stored in half-points, so "24" becomes 12 pt; a missing or unparsable value
    /// gives null.
    /// </summary>
    private static double? HalfPointToPt(string? halfPoints) =>
        halfPoints is not null && double.TryParse(
                halfPoints, NumberStyles.Number, CultureInfo.InvariantCulture, out var t)
            ? t / 2.0 : null;
    /// <summary>Converts twips to points (word's one base unit for spacing, indent, margins).</summary>
    private static double? TwipsToPt(string? twips) =>
        twips is not null && double.TryParse(
                twips, NumberStyles.Number, CultureInfo.InvariantCulture, out var t)
            ? t / 20.0 : null;
    private static string? NormalizeColor(string? color)
    {
        // "auto" means the theme or default colour, so it is treated like no colour.
        if (string.IsNullOrWhiteSpace(color) || color.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return null;
        var hex = color.TrimStart('#');
        // "#ff0000" becomes "FF0000"; any value that is not six characters long, once a leading #
        // is removed, gives null.
        return hex.Length == 6 ? hex.ToUpperInvariant() : null;
    }
    private static string? AlignOf(JustificationValues? just)
    {
        if (just is null) return null;
        if (just == JustificationValues.Center) return "center";
        if (just == JustificationValues.Right) return "right";
        if (just == JustificationValues.Both) return "justify";
        if (just == JustificationValues.Left) return "left";
        // Justification values other than the four above give null, as if no alignment were set.
        return null;
    }
    /// <summary>
    /// At 720 twips per level, 720 gives level 1 and 1440 gives level 2; a small positive indent
    /// such as 200 rounds to 0 and is raised to 1.
    /// </summary>
    private static int? IndentLevelOf(string? firstLineTwips) =>
        firstLineTwips is not null
        && int.TryParse(firstLineTwips, NumberStyles.Integer, CultureInfo.InvariantCulture, out var twips)
        && twips > 0
            ? Math.Max(1, (int)Math.Round(twips / 720.0))
            : null;
    /// <summary>
    /// "Title" counts as level 1, and "Heading2" gives 2. Because Integer parsing allows leading
    /// spaces, "Heading 3" gives 3, while "Heading7" or a non-numeric suffix gives null.
    /// </summary>
    private static int? HeadingLevelOf(string? styleId)
    {
        if (string.IsNullOrEmpty(styleId)) return null;
        if (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase)) return 1;
        return styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(styleId.AsSpan("Heading".Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var n)
                && n is >= 1 and <= 6
            ? n : null;
    }
    /// <summary>
    /// Resolves the visible auto-numbering text of paragraphs in the abstractNum →
    /// num → lvl hierarchy. Bullets return the glyph; numbers track their counter
    /// including the surrounding %N field (e.g. CLÁUSULA %1 → CLÁUSULA 1).
    /// </summary>
    private sealed class WordNumbering
    {
        /// <summary>
        /// Maps each numId to the levels of its abstract definition, so several numIds can share
        /// one level dictionary.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, LevelDef>> _levelsByNumId;
        /// <summary>
        /// Holds the current value for each list level. It lives as long as this instance, which is
        /// one Read call.
        /// </summary>
        private readonly Dictionary<(int NumId, int Level), int> _counters = new();
        /// <summary>
        /// An instance whose abstractNumId has no matching definition is left out, so Resolve
        /// returns null for its paragraphs.
        /// </summary>
        public WordNumbering(MainDocumentPart? main)
        {
            _levelsByNumId = new();
            var numbering = main?.NumberingDefinitionsPart?.Numbering;
            if (numbering is null) return;
            var abstracts = new Dictionary<int, Dictionary<int, LevelDef>>();
            foreach (var abstractNum in numbering.Elements<AbstractNum>())
            {
                if (abstractNum.AbstractNumberId?.Value is not { } abId) continue;
                var levels = new Dictionary<int, LevelDef>();
                foreach (var level in abstractNum.Elements<Level>())
                {
                    if (level.LevelIndex?.Value is not { } idx) continue;
                    // The format is kept as the attribute's text, for example "lowerRoman", and
                    // FormatNumber matches it case-insensitively.
                    var format = level.NumberingFormat?.Val?.InnerText ?? "decimal";
                    var text = level.LevelText?.Val?.Value ?? string.Empty;
                    var start = level.StartNumberingValue?.Val?.Value ?? 1;
                    levels[idx] = new LevelDef(format, text, start);
                }
                abstracts[abId] = levels;
            }
            foreach (var instance in numbering.Elements<NumberingInstance>())
            {
                if (instance.NumberID?.Value is not { } numId) continue;
                if (instance.AbstractNumId?.Val?.Value is not { } abId) continue;
                if (abstracts.TryGetValue(abId, out var levels)) _levelsByNumId[numId] = levels;
            }
        }
        /// <summary>
        /// Returns null when the paragraph has no numPr, its numId is unknown, or its level is not
        /// defined.
        /// </summary>
        public string? Resolve(ParagraphProperties? props)
        {
            var np = props?.NumberingProperties;
            if (np is null) return null;
            if (np.NumberingId?.Val?.Value is not { } numId
                || !_levelsByNumId.TryGetValue(numId, out var levels))
                return null;
            int ilvl = np.NumberingLevelReference?.Val?.Value ?? 0;
            if (!levels.TryGetValue(ilvl, out var def)) return null;
            // The first paragraph at a level starts at that level's start value, and every later
            // one adds 1.
            _counters[(numId, ilvl)] = _counters.TryGetValue((numId, ilvl), out var c)
                ? c + 1 : def.Start;
            // Deeper counters reset at every increment of the current level.
            foreach (var key in _counters.Keys.Where(k => k.NumId == numId && k.Level > ilvl).ToList())
                _counters.Remove(key);
            var text = def.Text;
            // Placeholders are filled from the current level up to the root. With "%1.%2", level-1
            // paragraphs give 1.1 and 1.2; a level-0 paragraph then raises %1 to 2 and clears
            // level 1, so the next level-1 paragraph gives 2.1.
            for (int l = ilvl; l >= 0; l--)
            {
                // An ancestor level that has not been counted yet shows its start value.
                int n = _counters.TryGetValue((numId, l), out var cc) ? cc
                    : (levels.TryGetValue(l, out var d) ? d.Start : 1);
                var fmt = levels.TryGetValue(l, out var d2) ? d2.Format : "Decimal";
                text = text.Replace("%" + (l + 1), FormatNumber(n, fmt), StringComparison.Ordinal);
            }
            return text.Trim();
        }
        /// <summary>
        /// Bullet and none formats give an empty number, so a bullet level's text stays as its
        /// literal glyph; unknown formats fall back to decimal.
        /// </summary>
        private static string FormatNumber(int n, string fmt) => fmt.ToLowerInvariant() switch
        {
            "lowerletter" => Letters(n).ToLowerInvariant(),
            "upperletter" => Letters(n),
            "lowerroman" => Roman(n).ToLowerInvariant(),
            "upperroman" => Roman(n),
            "bullet" or "none" => string.Empty,
            _ => n.ToString(CultureInfo.InvariantCulture),
        };
        /// <summary>
        /// This is bijective base 26: 1 gives A, 26 gives Z and 27 gives AA. Zero or a negative
        /// number leaves the builder empty and returns A.
        /// </summary>
        private static string Letters(int n)
        {
            var sb = new System.Text.StringBuilder();
            while (n > 0) { n--; sb.Insert(0, (char)('A' + n % 26)); n /= 26; }
            return sb.Length == 0 ? "A" : sb.ToString();
        }
        /// <summary>
        /// Values are taken greedily from largest to smallest, so 14 gives XIV and 1994 gives
        /// MCMXCIV; zero or a negative number gives an empty string.
        /// </summary>
        private static string Roman(int n)
        {
            if (n <= 0) return string.Empty;
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var glyphs = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < values.Length && n > 0; i++)
                while (n >= values[i]) { sb.Append(glyphs[i]); n -= values[i]; }
            return sb.ToString();
        }
        /// <summary>
        /// Stores one level's number format, its level text with %N placeholders, and its start
        /// value.
        /// </summary>
        private sealed record LevelDef(string Format, string Text, int Start);
    }
}

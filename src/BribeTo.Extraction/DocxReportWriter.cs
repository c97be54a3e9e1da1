/*
 * Turns report content into a Word .docx package. Write builds the package at a sibling temporary
 * path and then moves it over the destination. BuildDocx first tries to parse the content as a
 * structured document model. If that works, it writes style defaults, renders the model's blocks
 * (paragraphs, headings, tables, lists and images) and adds page setup. Otherwise it lays out the
 * plain or salvaged text as text and image blocks. In both paths, attachment images that were not
 * placed inline go after an "Anexos" paragraph at the end, and a picture counter passed by ref
 * numbers each drawing.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BribeTo.Domain.Abstractions;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace BribeTo.Extraction;

public sealed class DocxReportWriter : IReportWriter
{
    /// <summary>
    /// One pixel at 96 DPI is 914400 / 96 = 9525 EMU, so pixel sizes from the image header convert
    /// straight to drawing extents.
    /// </summary>
    private const long EmuPerPixel = 9_525;
    /// <summary>
    /// SizeEmu scales any image wider than this down to this width.
    /// </summary>
    private const long MaxWidthEmu = 5_040_000; // 14 cm de largura útil na página.
    /// <summary>
    /// 1440 twips per inch divided by 2.54 cm is about 566.9, rounded here to 567.
    /// </summary>
    private const double TwipsPerCm = 567;

    public string Extension => ".docx";

    /// <summary>
    /// Path must be non-empty and content non-null. A null attachment list means there are no
    /// images.
    /// </summary>
    public void Write(string path, string content, IReadOnlyList<string>? attachmentImages = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);

        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination);
        // GetDirectoryName gives null or empty for a root path, so there is no folder to create
        // then.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Escreve o pacote em temporário irmão e substitui ao final, nunca deixando arquivo parcial no esperado.
        var temporary = destination + ".tmp";
        // The move runs only after BuildDocx has returned, so the package has already been saved
        // and disposed.
        BuildDocx(temporary, content, attachmentImages);
        File.Move(temporary, destination, overwrite: true);
    }

    private static void BuildDocx(string path, string content, IReadOnlyList<string>? attachmentImages)
    {
        // The using declaration disposes the package when the method ends, which is after
        // Document.Save.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var body = new Body();
        // TryParse yields null when the content is not a document model, which selects the text
        // path below.
        var model = BribeTo.Domain.Documents.DocumentModel.TryParse(content);
        if (model is not null)
        {
            ApplyDefaults(main, model.Defaults);
            BuildFromModel(main, body, model, attachmentImages);
            // Page setup is appended after every block because the body-level section properties
            // must be the body's last child.
            AppendPageSetup(body, model.Defaults);
        }
        else
        {
            // Salvaguarda: conteúdo com cara de JSON que não virou modelo tem o texto recuperado.
            var text = BribeTo.Domain.Documents.DocumentModel.LooksLikeJson(content)
                ? BribeTo.Domain.Documents.DocumentModel.SalvageText(content)
                : content;
            // The fallback path writes no styles part and no section properties, so Word's own
            // defaults apply.
            BuildFromText(main, body, text, attachmentImages);
        }

        // The Document is attached only after the body is complete, and Save then writes the main
        // part.
        main.Document = new Document(body);
        main.Document.Save();
    }

    private static void BuildFromText(
        MainDocumentPart main,
        Body body,
        string content,
        IReadOnlyList<string>? attachmentImages)
    {
        // The layout gives the blocks in reading order plus the attachment images that the text
        // never referenced.
        var layout = ReportLayout.Build(content, attachmentImages);
        // Ids start at 1 and advance only when AppendImage really inserts a picture.
        uint pictureId = 1;

        foreach (var block in layout.Blocks)
        {
            switch (block)
            {
                case ImageBlock image:
                    AppendImage(main, body, image.Path, ref pictureId);
                    break;
                case TextBlock text:
                    // Preserve keeps leading and trailing spaces that XML would otherwise
                    // collapse.
                    body.AppendChild(new Paragraph(new Run(new Text(text.Text) { Space = SpaceProcessingModeValues.Preserve })));
                    break;
            }
        }

        if (layout.UnreferencedImages.Count > 0)
        {
            body.AppendChild(new Paragraph(new Run(new Text("Anexos"))));
            foreach (var image in layout.UnreferencedImages)
            {
                AppendImage(main, body, image, ref pictureId);
            }
        }
    }

    /// <summary>
    /// When defaults is null, no styles part is created at all. The font fills the ASCII, high-ANSI
    /// and complex-script slots, so every script uses it.
    /// </summary>
    private static void ApplyDefaults(MainDocumentPart main, BribeTo.Domain.Documents.DocDefaults? defaults)
    {
        if (defaults is null)
        {
            return;
        }

        var runDefaults = new RunPropertiesBaseStyle();
        if (defaults.Font is { } font)
        {
            runDefaults.Append(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font });
        }
        if (defaults.SizePt is { } sizePt)
        {
            runDefaults.Append(new FontSize { Val = HalfPoints(sizePt) });
        }

        var paragraphDefaults = new ParagraphPropertiesBaseStyle();
        // A spacing element is written only if at least one of its two values is given.
        if (defaults.SpaceAfterPt is not null || defaults.LineSpacing is not null)
        {
            // With the Auto rule, Line is counted in 240ths of a line. A multiplier of 1.15 gives
            // 276, and a missing multiplier gives 240 (single spacing).
            var spacing = new SpacingBetweenLines { LineRule = LineSpacingRuleValues.Auto };
            if (defaults.SpaceAfterPt is { } after)
            {
                // Points to twips: 6 pt after a paragraph gives 120.
                spacing.After = ((int)Math.Round(after * 20)).ToString(CultureInfo.InvariantCulture); // 20 twips/pt
            }
            var line = defaults.LineSpacing is { } multiplier
                ? (int)Math.Round(240 * multiplier)
                : 240;
            spacing.Line = line.ToString(CultureInfo.InvariantCulture);
            paragraphDefaults.Append(spacing);
        }

        // The styles part is added each time this runs, and BuildDocx calls it once per document.
        var styles = main.AddNewPart<StyleDefinitionsPart>();
        styles.Styles = new Styles(new DocDefaults(
            new RunPropertiesDefault(runDefaults),
            new ParagraphPropertiesDefault(paragraphDefaults)));
        styles.Styles.Save();
    }

    /// <summary>
    /// Font size is stored in half-points. 11 pt becomes 22, and 11.25 pt becomes 22.5, which
    /// Math.Round rounds to the even value 22.
    /// </summary>
    private static string HalfPoints(double sizePt) => ((int)Math.Round(sizePt * 2)).ToString(CultureInfo.InvariantCulture);

    private static void AppendPageSetup(Body body, BribeTo.Domain.Documents.DocDefaults? defaults)
    {
        // Margins count as set if any one side has a value, even if it is zero or negative.
        var hasMargins = defaults is not null
            && (defaults.MarginTopCm is not null || defaults.MarginRightCm is not null
                || defaults.MarginBottomCm is not null || defaults.MarginLeftCm is not null);

        // With neither a page size nor a margin, no section properties are written and Word's
        // defaults apply.
        if (defaults is null || (defaults.PageSize is null && !hasMargins))
        {
            return;
        }

        var section = new SectionProperties();
        // Dimensions are always computed, but they are written only when a page size was given.
        var (width, height) = PageDimensionsTwips(defaults.PageSize);
        if (defaults.PageSize is not null)
        {
            section.Append(new PageSize { Width = (uint)width, Height = (uint)height });
        }
        // Sides that are unset or not positive fall back to 1440 twips (1 inch). Header and footer
        // are fixed at 720 twips (0.5 inch).
        if (hasMargins)
        {
            section.Append(new PageMargin
            {
                Top = MarginTwips(defaults.MarginTopCm) ?? 1440,
                Bottom = MarginTwips(defaults.MarginBottomCm) ?? 1440,
                Left = (uint)(MarginTwips(defaults.MarginLeftCm) ?? 1440),
                Right = (uint)(MarginTwips(defaults.MarginRightCm) ?? 1440),
                Header = 720U,
                Footer = 720U,
                Gutter = 0U,
            });
        }
        body.Append(section);
    }

    // Centímetros para twips (1440 twips = 2,54 cm).
    private static int? MarginTwips(double? cm) => cm is > 0 ? (int)Math.Round(cm.Value * TwipsPerCm) : null;

    // A4 como padrão; Letter só quando pedido.
    private static (int width, int height) PageDimensionsTwips(string? pageSize) =>
        string.Equals(pageSize?.Trim(), "Letter", StringComparison.OrdinalIgnoreCase)
            ? (12240, 15840)
            : (11906, 16838);

    /// <summary>
    /// Each image block's key is looked up in the map built from the attachments. A key with no
    /// match is dropped without output. Resolved paths are recorded in used, so the attachment
    /// section does not repeat them.
    /// </summary>
    private static void BuildFromModel(
        MainDocumentPart main,
        Body body,
        BribeTo.Domain.Documents.DocumentModel model,
        IReadOnlyList<string>? attachmentImages)
    {
        var images = DocImages.Map(attachmentImages);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        uint pictureId = 1;

        foreach (var block in model.Blocks)
        {
            // Block types are matched without regard to case. A null or unknown type renders as a
            // plain paragraph.
            switch (block.Type?.ToLowerInvariant())
            {
                case "image":
                    if (block.Image is not null && images.TryGetValue(block.Image, out var resolved))
                    {
                        AppendImage(main, body, resolved, ref pictureId);
                        used.Add(resolved);
                    }
                    break;
                case "heading":
                    // Passing the level makes BuildParagraph bold every run and apply the
                    // heading's fallback size.
                    body.AppendChild(BuildParagraph(block.Runs, block.Align, block.Indent, block.Level, block.IndentLeftPt, block.HangingPt));
                    break;
                // A table without rows, or a list without items, fails its when clause and falls
                // through to the default paragraph.
                case "table" when block.Rows is { } rows:
                    body.AppendChild(BuildTable(rows));
                    break;
                case "list" when block.Items is { } items:
                    // Numbering restarts at 1 for each list block. Ordered must be exactly true,
                    // otherwise every item gets a bullet.
                    var number = 1;
                    foreach (var item in items)
                    {
                        var listRuns = new List<BribeTo.Domain.Documents.DocRun>
                        {
                            new(block.Ordered == true ? $"{number++}. " : "• ", false, false, false, null, null, null, null),
                        };
                        listRuns.AddRange(item);
                        body.AppendChild(BuildParagraph(listRuns, null, null));
                    }
                    break;
                default:
                    body.AppendChild(BuildParagraph(block.Runs, block.Align, block.Indent, indentLeftPt: block.IndentLeftPt, hangingPt: block.HangingPt));
                    break;
            }
        }

        // Imagens que o modelo não referenciou vão ao bloco de anexos, no fim, sem reperdê-las.
        var unreferenced = (attachmentImages ?? []).Where(i => File.Exists(i) && !used.Contains(i)).ToList();
        if (unreferenced.Count > 0)
        {
            body.AppendChild(new Paragraph(new Run(new Text("Anexos"))));
            foreach (var image in unreferenced)
            {
                AppendImage(main, body, image, ref pictureId);
            }
        }
    }

    /// <summary>
    /// Point-based left and hanging indents take precedence over the numeric indent, which then
    /// sets only a first-line indent. For example, indent 2 gives 1440 twips.
    /// </summary>
    private static Paragraph BuildParagraph(
        IReadOnlyList<BribeTo.Domain.Documents.DocRun>? runs,
        string? align,
        int? indent,
        int? headingLevel = null,
        double? indentLeftPt = null,
        double? hangingPt = null)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        if (Justify(align) is { } justify)
        {
            properties.Append(new Justification { Val = justify });
        }
        if ((indentLeftPt is > 0) || (hangingPt is > 0))
        {
            var indentation = new Indentation();
            // Points to twips: a left indent of 18 pt gives 360.
            if (indentLeftPt is { } left && left > 0) indentation.Left = ((int)Math.Round(left * 20)).ToString(CultureInfo.InvariantCulture);
            if (hangingPt is { } hanging && hanging > 0) indentation.Hanging = ((int)Math.Round(hanging * 20)).ToString(CultureInfo.InvariantCulture);
            properties.Append(indentation);
        }
        else if (indent is > 0)
        {
            properties.Append(new Indentation { FirstLine = (720 * indent.Value).ToString(CultureInfo.InvariantCulture) }); // 720 twips = 0,5 pol.
        }
        // The properties element is added only if something was put in it.
        if (properties.HasChildren)
        {
            paragraph.Append(properties);
        }

        var boldBase = headingLevel is > 0;
        // Fallback sizes are in half-points: level 1 is 16 pt, level 2 is 14 pt, level 3 is 13 pt
        // and deeper levels are 12 pt. Level 0 or null leaves the size unset.
        int? fallbackSize = headingLevel switch
        {
            1 => 32,
            2 => 28,
            3 => 26,
            > 0 => 24,
            _ => null,
        };

        foreach (var run in runs ?? [])
        {
            var element = new Run();
            // Properties are appended as fonts, bold, italic, color, size, highlight and
            // underline, which is the order the WordprocessingML schema expects.
            var formatting = new RunProperties();
            if (run.Font is { } font)
            {
                formatting.Append(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font });
            }
            if (run.Bold || boldBase)
            {
                formatting.Append(new Bold());
            }
            if (run.Italic)
            {
                formatting.Append(new Italic());
            }
            if (run.Color is { } color)
            {
                formatting.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color });
            }
            // A size set on the run overrides the heading fallback.
            if (run.SizePt is { } size)
            {
                formatting.Append(new FontSize { Val = HalfPoints(size) });
            }
            else if (fallbackSize is { } headingSize)
            {
                formatting.Append(new FontSize { Val = headingSize.ToString(CultureInfo.InvariantCulture) });
            }
            // Highlight names that do not map are ignored rather than raising an error.
            if (run.Highlight is { } shading && MapHighlight(shading) is { } highlight)
            {
                formatting.Append(new Highlight { Val = highlight });
            }
            if (run.Underline)
            {
                formatting.Append(new Underline { Val = UnderlineValues.Single });
            }
            if (formatting.HasChildren)
            {
                element.Append(formatting);
            }
            element.Append(new Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });
            paragraph.Append(element);
        }

        // A paragraph whose runs are null or empty still gets one run containing empty text.
        if (runs is null || runs.Count == 0)
        {
            // Parágrafo sem runs recebe um run vazio.
            paragraph.Append(new Run(new Text(string.Empty)));
        }

        return paragraph;
    }

    private static Table BuildTable(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var table = new Table();
        // Border size is in eighths of a point, so 4 gives half-point single lines on the outer
        // and inner edges.
        table.Append(new TableProperties(new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));

        foreach (var cells in rows)
        {
            var row = new TableRow();
            foreach (var cellText in cells)
            {
                // A null cell is written as empty text. Rows are not padded, so their cell counts
                // can differ.
                row.Append(new TableCell(new Paragraph(new Run(new Text(cellText ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }))));
            }
            table.Append(row);
        }
        return table;
    }

    /// <summary>
    /// Only these four names are recognized. Case and surrounding spaces are ignored.
    /// </summary>
    private static HighlightColorValues? MapHighlight(string highlight) => highlight.Trim().ToLowerInvariant() switch
    {
        "yellow" => HighlightColorValues.Yellow,
        "red" => HighlightColorValues.Red,
        "green" => HighlightColorValues.Green,
        "cyan" => HighlightColorValues.Cyan,
        _ => null,
    };

    /// <summary>
    /// "justify" maps to Both (full justification). Any other or null value writes no Justification
    /// element.
    /// </summary>
    private static JustificationValues? Justify(string? align) => align?.ToLowerInvariant() switch
    {
        "center" => JustificationValues.Center,
        "right" => JustificationValues.Right,
        "justify" => JustificationValues.Both,
        "left" => JustificationValues.Left,
        _ => null,
    };

    private static void AppendImage(MainDocumentPart main, Body body, string image, ref uint pictureId)
    {
        var imageType = TypeOf(image);
        // Unsupported extensions and missing files are skipped without output, and pictureId is
        // left as it was.
        if (imageType is null || !File.Exists(image))
        {
            return;
        }

        // The new part's relationship id, read below, is what the blip embeds to reach the image
        // bytes.
        var imagePart = main.AddImagePart(imageType.Value);
        using (var source = File.OpenRead(image))
        {
            imagePart.FeedData(source);
        }

        var (width, height) = SizeEmu(image);
        body.AppendChild(
            new Paragraph(
                new Run(
                    BuildDrawing(main.GetIdOfPart(imagePart), width, height, pictureId, Path.GetFileName(image)))));
        pictureId++;
    }

    /// <summary>
    /// The type is chosen from the file extension alone, and only PNG and JPEG are accepted.
    /// </summary>
    private static PartTypeInfo? TypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => ImagePartType.Png,
        ".jpg" or ".jpeg" => ImagePartType.Jpeg,
        _ => null,
    };

    private static (long cx, long cy) SizeEmu(string image)
    {
        // Example: an 800×600 px image gives cx = 7,620,000, which exceeds the maximum, so it
        // becomes 5,040,000 × (5,040,000 × 600 / 800) = 3,780,000. A 400×300 px image fits and
        // stays at 3,810,000 × 2,857,500. The integer division truncates.
        if (ImageDimensions.TryRead(image, out var width, out var height) && width > 0 && height > 0)
        {
            var cx = width * EmuPerPixel;
            return cx <= MaxWidthEmu
                ? (cx, height * EmuPerPixel)
                : (MaxWidthEmu, MaxWidthEmu * height / width);
        }

        // Dimensão desconhecida: ocupa a largura da página mantendo uma razão comum.
        return (MaxWidthEmu, 3_780_000);
    }

    // DrawingML mínimo de imagem inline.
    private static Drawing BuildDrawing(string relationshipId, long cx, long cy, uint id, string name) =>
        new(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = name },
                new DW.NonVisualGraphicFrameDrawingProperties(
                    new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = id, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relationshipId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0L, Y = 0L },
                                    new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                // Zero wrap distances leave no gap between the inline picture and the text around
                // it.
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U,
            });
}

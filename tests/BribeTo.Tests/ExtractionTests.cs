/*
 * Builds sample files in a temporary directory with the report writers and the OfficeFiles
 * helpers, then checks text extraction, template filling for DOCX, XLSX and PPTX, the writers
 * themselves, and PDF/DOCX conversion. The fill tests follow one order: write or patch a template,
 * read its Outline to learn the anchor syntax, Validate a FillSchema against it, Fill it with a
 * FillPayload plus a map from photo keys to files, then reread the output. Schema anchors are
 * copied from the outline format of each file type, so a change to the outline syntax breaks these
 * schemas.
 */
using BribeTo.Domain.Documents;
using BribeTo.Extraction;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace BribeTo.Tests;

public sealed class ExtractionTests
{
    /// <summary>
    /// In the DOCX fill test these five blocks become anchors b0 to b4: b1 is the client paragraph,
    /// b2 the table whose row r1 is the repeated item row, b3 the image and b4 the date paragraph.
    /// </summary>
    private const string Model = """
        {"blocks":[
         {"type":"heading","level":1,"runs":[{"text":"Laudo de Vistoria"}]},
         {"type":"paragraph","runs":[{"text":"Cliente: ACME LTDA"}]},
         {"type":"table","rows":[["Item","Estado"],["Parede 1","Boa"]]},
         {"type":"image","image":"foto.png"},
         {"type":"paragraph","runs":[{"text":"Data: 01/01/2020"}]}
        ]}
        """;

    /// <summary>
    /// Joins every word on every page with single spaces, so assertions see the words as PdfPig
    /// segments them rather than the writer's line layout.
    /// </summary>
    internal static string PdfWords(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }


    [Fact]
    public async Task Text_extractor_reads_every_supported_format()
    {
        using var dir = new TempDir();
        // Png writes an image and returns its path, which is what the writers take as their photo
        // list.
        var photo = OfficeFiles.Png(dir.Combine("foto.png"));
        new DocxReportWriter().Write(dir.Combine("a.docx"), Model, [photo]);
        new PdfReportWriter().Write(dir.Combine("a.pdf"), "Obra Casa Azul", []);
        OfficeFiles.Xlsx(dir.Combine("a.xlsx"), ["Nome", "Ana"], ["Cargo", "Técnica"]);
        OfficeFiles.Pptx(dir.Combine("a.pptx"), ["Título"], ["Segundo slide"]);
        File.WriteAllText(dir.Combine("a.txt"), "nota simples");
        var extractor = new DocumentTextExtractor();

        Assert.Contains("Cliente: ACME LTDA", await extractor.ExtractTextAsync(dir.Combine("a.docx")));
        // Cells of one spreadsheet row come back separated by a tab.
        Assert.Contains("Nome\tAna", await extractor.ExtractTextAsync(dir.Combine("a.xlsx")));
        // Each slide's text comes back on its own line; line endings are normalised because they
        // differ by platform.
        Assert.Equal("Título\nSegundo slide", (await extractor.ExtractTextAsync(dir.Combine("a.pptx"))).ReplaceLineEndings("\n"));
        // The extracted PDF text is expected to contain the two words with no space between them,
        // so only the joined form is asserted.
        Assert.Contains("CasaAzul", await extractor.ExtractTextAsync(dir.Combine("a.pdf")));
        Assert.Equal("nota simples", await extractor.ExtractTextAsync(dir.Combine("a.txt")));
        Assert.False(extractor.CanExtract("foto.png"));
    }

    [Fact]
    public void Docx_template_fills_field_group_photo_blank_and_annotation()
    {
        using var dir = new TempDir();
        var template = dir.Combine("t.docx");
        new DocxReportWriter().Write(template, Model, [OfficeFiles.Png(dir.Combine("foto.png"))]);
        // Adds a header with its own image part so the test can later prove that the fill touches
        // only the body image.
        using (var doc = WordprocessingDocument.Open(template, true))
        {
            var header = doc.MainDocumentPart!.AddNewPart<HeaderPart>();
            var watermark = header.AddImagePart(ImagePartType.Png);
            using (var png = File.OpenRead(dir.Combine("foto.png"))) watermark.FeedData(png);
            header.Header = new Header(new Paragraph(new Run(new Picture(
                new DocumentFormat.OpenXml.Vml.Shape(new DocumentFormat.OpenXml.Vml.ImageData { RelationshipId = header.GetIdOfPart(watermark) })))));
        }
        var engine = new CompositeTemplateFillEngine();
        // The outline labels the drawing inside block 3 as b3.d0, which is the anchor the slot
        // below uses.
        Assert.Contains("b3.d0 [imagem", engine.Outline(template));

        // Fields locate text by block anchor plus the exact Find string; the group spans only
        // table row r1, and the slot names the image so the payload can swap it.
        var schema = new FillSchema
        {
            Fields = [new FillField { Anchor = "b1", Name = "cliente", Find = "ACME LTDA" }, new FillField { Anchor = "b4", Name = "data", Find = "01/01/2020" }],
            Groups = [new FillGroup { AnchorStart = "b2.r1", AnchorEnd = "b2.r1", Collection = "itens", Fields = [new FillGroupField { Name = "item", Find = "Parede 1" }, new FillGroupField { Name = "estado", Find = "Boa" }] }],
            Slots = [new FillSlot { Anchor = "b3.d0", Name = "vaga-1" }],
        };
        Assert.Empty(engine.Validate(template, schema));
        // The Find text does not occur in b1, so Validate must report at least one problem; the
        // with expression keeps the groups and slots unchanged.
        Assert.NotEmpty(engine.Validate(template, schema with { Fields = [new FillField { Anchor = "b1", Name = "x", Find = "NÃO EXISTE" }] }));

        // Blanks turns the "data" field into an underscore line, the two items replace the single
        // template row, and both annotations share anchor b1 so their order can be checked.
        var payload = new FillPayload
        {
            Fields = new Dictionary<string, string> { ["cliente"] = "Construtora Sol" },
            Blanks = ["data"],
            Collections = new Dictionary<string, IReadOnlyList<FillItem>>
            {
                ["itens"] = [new FillItem { Values = new Dictionary<string, string> { ["item"] = "Teto", ["estado"] = "Trincado" } },
                             new FillItem { Values = new Dictionary<string, string> { ["item"] = "Piso", ["estado"] = "Bom" } }],
            },
            Photos = new Dictionary<string, string> { ["vaga-1"] = "nova.png" },
            Annotations = [new FillAnnotation { Anchor = "b1", Kind = "compliance", Text = "Sugestão (conformidade): incluir CNPJ" },
                           new FillAnnotation { Anchor = "b1", Kind = "compliance", Text = "Sugestão (conformidade): incluir endereço" }],
        };
        var output = dir.Combine("out.docx");
        // Photos maps slot "vaga-1" to key "nova.png", and this last dictionary maps that key to
        // an 80 by 60 image file.
        engine.Fill(template, output, schema, payload, new Dictionary<string, string> { ["nova.png"] = OfficeFiles.Png(dir.Combine("nova.png"), 80, 60) });

        var text = OfficeFiles.DocxText(output);
        Assert.Contains("Cliente: Construtora Sol", text);
        Assert.Contains("Data: ____________", text);
        // Table cells are extracted without a separator, so each filled row reads as one joined
        // word.
        Assert.Contains("TetoTrincado", text);
        Assert.Contains("PisoBom", text);
        // The template row itself must be gone, not kept beside the new rows.
        Assert.DoesNotContain("Parede 1", text);
        Assert.True(text.IndexOf("incluir CNPJ") < text.IndexOf("incluir endereço"));
        using var filled = WordprocessingDocument.Open(output, false);
        // One body image part means the photo was replaced rather than added, and the header's
        // image must still be there.
        Assert.Single(filled.MainDocumentPart!.ImageParts);
        Assert.Single(filled.MainDocumentPart!.HeaderParts.Single().ImageParts);
    }

    [Fact]
    public void Xlsx_field_below_a_repeated_group_lands_in_its_own_cell()
    {
        using var dir = new TempDir();
        // Row 1 is the title, row 2 the header, row 3 the single item row and row 4 the total.
        var template = OfficeFiles.Xlsx(dir.Combine("t.xlsx"), ["Relatório"], ["Item", "Qtd"], ["Parafuso", "10"], ["Total: 10"]);
        using (var doc = SpreadsheetDocument.Open(template, true))
            doc.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<S.Row>().Last().Append(new S.Cell { CellReference = "B4", CellFormula = new S.CellFormula("SUM(B3:B3)") });
        var engine = new CompositeTemplateFillEngine();
        // Outline rows use sheet index and one-based row numbers, listing each cell by reference
        // and quoted value.
        Assert.Contains("s0!r3: A3=\"Parafuso\"", engine.Outline(template));
        var schema = new FillSchema
        {
            Fields = [new FillField { Anchor = "s0!A4", Name = "total", Find = "10" }],
            Groups = [new FillGroup { AnchorStart = "s0!r3", AnchorEnd = "s0!r3", Collection = "itens", Fields = [new FillGroupField { Name = "item", Find = "Parafuso" }, new FillGroupField { Name = "qtd", Find = "10" }] }],
        };
        Assert.Empty(engine.Validate(template, schema));
        var items = new[] { ("Porca", "5"), ("Arruela", "7"), ("Prego", "9") }
            .Select(i => new FillItem { Values = new Dictionary<string, string> { ["item"] = i.Item1, ["qtd"] = i.Item2 } }).ToList();
        var output = dir.Combine("out.xlsx");
        engine.Fill(template, output, schema, new FillPayload
        {
            Fields = new Dictionary<string, string> { ["total"] = "21" },
            Collections = new Dictionary<string, IReadOnlyList<FillItem>> { ["itens"] = items },
        }, new Dictionary<string, string>());

        // With one template row and three items, the items take rows 3 to 5 and every later row
        // shifts down by two, so the total moves from row 4 to row 6.
        var outline = engine.Outline(output);
        Assert.Contains("s0!r3: A3=\"Porca\" | B3=\"5\"", outline);
        Assert.Contains("s0!r5: A5=\"Prego\" | B5=\"9\"", outline);
        Assert.Contains("s0!r6: A6=\"Total: 21\"", outline);
        using var filled = SpreadsheetDocument.Open(output, false);
        // The formula cell moves with its row, from B4 to B6, and its range widens from B3:B3 to
        // B3:B5 to cover all three items.
        Assert.Equal("SUM(B3:B5)", filled.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<S.Cell>().Single(c => c.CellReference == "B6").CellFormula!.Text);
    }

    [Fact]
    public void Pptx_field_after_a_slide_group_lands_on_its_own_slide()
    {
        using var dir = new TempDir();
        // Each array is one slide: a cover, two slides that become groups, and a closing slide
        // holding the field.
        var template = OfficeFiles.Pptx(dir.Combine("t.pptx"), ["Capa: Cliente X"], ["Equipamento: Bomba"], ["Sala: 101"], ["Fecho: Eng. Fulano"]);
        using (var doc = PresentationDocument.Open(template, true))
        {
            // OrderedSlides returns slide parts in presentation order, so index 1 is the equipment
            // slide.
            var parts = PptxStructureIndexer.OrderedSlides(doc.PresentationPart!);
            var link = parts[1].AddHyperlinkRelationship(new Uri("https://exemplo.com.br"), true);
            parts[1].Slide!.Descendants<A.Run>().Single().RunProperties = new A.RunProperties(new A.HyperlinkOnClick { Id = link.Id });
            // The table cell starts with an empty paragraph, which is why its text sits at
            // paragraph index p1.
            parts[0].Slide!.CommonSlideData!.ShapeTree!.Append(new P.GraphicFrame(
                new P.NonVisualGraphicFrameProperties(new P.NonVisualDrawingProperties { Id = 9, Name = "tab" }, new P.NonVisualGraphicFrameDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.Transform(),
                new A.Graphic(new A.GraphicData(new A.Table(new A.TableRow(new A.TableCell(new A.TextBody(new A.BodyProperties(), new A.Paragraph(),
                    new A.Paragraph(new A.Run(new A.Text("Obs: nenhuma")))))))) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/table" })));
        }
        var engine = new CompositeTemplateFillEngine();
        // The anchor reads slide 0, shape 1, row 0, cell 0, paragraph 1.
        Assert.Contains("s0.sh1.r0.c0.p1 [texto] \"Obs: nenhuma\"", engine.Outline(template));
        var schema = new FillSchema
        {
            Fields = [new FillField { Anchor = "s3.sh0", Name = "responsavel", Find = "Eng. Fulano" }],
            Groups = [new FillGroup { AnchorStart = "s1", AnchorEnd = "s1", Collection = "equip", Fields = [new FillGroupField { Name = "nome", Find = "Bomba" }] },
                      new FillGroup { AnchorStart = "s2", AnchorEnd = "s2", Collection = "salas", Fields = [new FillGroupField { Name = "sala", Find = "101" }] }],
        };
        Assert.Empty(engine.Validate(template, schema));
        var output = dir.Combine("out.pptx");
        // Two equipment items turn slide 1 into two slides, and one room item leaves slide 2 as a
        // single slide.
        engine.Fill(template, output, schema, new FillPayload
        {
            Fields = new Dictionary<string, string> { ["responsavel"] = "Eng. Beltrano" },
            Collections = new Dictionary<string, IReadOnlyList<FillItem>>
            {
                ["equip"] = [new FillItem { Values = new Dictionary<string, string> { ["nome"] = "Motor" } }, new FillItem { Values = new Dictionary<string, string> { ["nome"] = "Válvula" } }],
                ["salas"] = [new FillItem { Values = new Dictionary<string, string> { ["sala"] = "202" } }],
            },
        }, new Dictionary<string, string>());

        var slides = new DocumentTextExtractor().ExtractTextAsync(output).Result.ReplaceLineEndings("\n").Split('\n');
        // Table text is extracted with its slide, so "Obs: nenhuma" follows the cover text.
        Assert.Equal(["Capa: Cliente X", "Obs: nenhuma", "Equipamento: Motor", "Equipamento: Válvula", "Sala: 202", "Fecho: Eng. Beltrano"], slides);
        using var filled = PresentationDocument.Open(output, false);
        // Both equipment slides must carry a hyperlink relationship whose id matches their own
        // link, so a duplicated slide needs its own copy of the relationship.
        Assert.All(PptxStructureIndexer.OrderedSlides(filled.PresentationPart!).Skip(1).Take(2), slide => Assert.Contains(slide.HyperlinkRelationships,
            h => h.Id == slide.Slide!.Descendants<A.HyperlinkOnClick>().Single().Id));
    }

    [Fact]
    public void Writers_produce_readable_files_from_text_and_from_a_model()
    {
        using var dir = new TempDir();
        var photo = OfficeFiles.Png(dir.Combine("foto.png"));
        new DocxReportWriter().Write(dir.Combine("m.docx"), Model, [photo]);
        // The [[img:foto]] line marks where the photo goes in plain-text input; the single image
        // part asserted below shows it was embedded once.
        new DocxReportWriter().Write(dir.Combine("t.docx"), "Linha um\n[[img:foto]]\nLinha dois", [photo]);
        new PdfReportWriter().Write(dir.Combine("m.pdf"), Model, [photo]);
        // Truncated JSON is still written as PDF, using the salvaged run text.
        new PdfReportWriter().Write(dir.Combine("j.pdf"), "{\"blocks\":[{\"runs\":[{\"text\":\"Recuperado\"", []);
        // The XLSX writer is called with no photo list at all.
        new XlsxReportWriter().Write(dir.Combine("m.xlsx"), Model, null!);
        new XlsxReportWriter().Write(dir.Combine("t.xlsx"), "Linha um\nLinha dois", null!);

        Assert.Contains("Laudo de Vistoria", OfficeFiles.DocxText(dir.Combine("m.docx")));
        Assert.Contains("Linha um", OfficeFiles.DocxText(dir.Combine("t.docx")));
        using (var doc = WordprocessingDocument.Open(dir.Combine("t.docx"), false)) Assert.Single(doc.MainDocumentPart!.ImageParts);
        Assert.Contains("Vistoria", PdfWords(dir.Combine("m.pdf")));
        Assert.Contains("Recuperado", PdfWords(dir.Combine("j.pdf")));
        var xlsx = new DocumentTextExtractor();
        // Table rows from the model come back as tab-separated cells.
        Assert.Contains("Parede 1\tBoa", xlsx.ExtractTextAsync(dir.Combine("m.xlsx")).Result);
        Assert.Contains("Linha dois", xlsx.ExtractTextAsync(dir.Combine("t.xlsx")).Result);
        // Reading the written DOCX back must recover the table as a table block.
        Assert.Contains(new DocxModelReader().Read(dir.Combine("m.docx"))!.Blocks, b => b.Type == "table");
        using (var doc = WordprocessingDocument.Open(dir.Combine("m.docx"), true))
            doc.MainDocumentPart!.Document!.Body!.Append(new Paragraph(new Hyperlink(new Run(new Text("Ver anexo"))) { Anchor = "anexo" }));
        // A run inside a hyperlink must still be read back as run text.
        Assert.Contains(new DocxModelReader().Read(dir.Combine("m.docx"))!.Blocks, b => b.Runs?.Any(r => r.Text == "Ver anexo") == true);
    }

    [Fact]
    public void Pdf_template_converts_to_docx_and_docx_renders_back_to_pdf()
    {
        using var dir = new TempDir();
        new PdfReportWriter().Write(dir.Combine("form.pdf"), Model, [OfficeFiles.Png(dir.Combine("foto.png"))]);
        var converter = new PdfDocxTemplateConverter();
        // The PDF made by the writer converts, and the expected strings show each text line
        // becomes a paragraph.
        Assert.True(converter.TryConvert(dir.Combine("form.pdf"), dir.Combine("form.docx")));
        var text = OfficeFiles.DocxText(dir.Combine("form.docx"));
        Assert.Contains("Cliente: ACME LTDA", text);
        Assert.Contains("Data: 01/01/2020", text);
        // A missing source returns false, and the assertion below shows that no output file is
        // left behind.
        Assert.False(converter.TryConvert(dir.Combine("nada.pdf"), dir.Combine("nada.docx")));
        // Two text pieces on baselines one point apart, with a horizontal gap, must be merged into
        // one line joined by a space.
        var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText("Equipe:", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 500), font);
        page.AddText("Ana Rosa", 12, new UglyToad.PdfPig.Core.PdfPoint(100, 501), font);
        File.WriteAllBytes(dir.Combine("equipe.pdf"), builder.Build());
        Assert.True(converter.TryConvert(dir.Combine("equipe.pdf"), dir.Combine("equipe.docx")));
        Assert.Contains("Equipe: Ana Rosa", OfficeFiles.DocxText(dir.Combine("equipe.docx")));
        Assert.False(File.Exists(dir.Combine("nada.docx")));

        // Renders the converted DOCX back to PDF to close the round trip.
        new SyncfusionDocxToPdfConverter(licensed: true).Convert(dir.Combine("form.docx"), dir.Combine("back.pdf"));
        Assert.Contains("Cliente:", PdfWords(dir.Combine("back.pdf")));
    }
}

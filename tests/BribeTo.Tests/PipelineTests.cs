/*
 * Runs the report pipeline end to end through PipelineHarness, one fresh harness per test. The
 * tests cover DOCX, XLSX, PPTX and PDF templates, output written without a template, a held run
 * lock, a provider quota block and a truncated answer. Each test writes templates and draft units
 * to disk, runs the agent once or twice, then checks the delivered files, which draft folders
 * remain, the job statuses and the counted log actions.
 */
using BribeTo.Core.Scheduling;
using BribeTo.Core.Templates;
using BribeTo.Domain;
using BribeTo.Extraction;
using BribeTo.Domain.Entities;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BribeTo.Tests;

public sealed class PipelineTests
{
    /// <summary>
    /// A block model that DocxReportWriter turns into a template with a heading, two fillable
    /// lines, an example image and a "Responsável" line the notes never supply.
    /// </summary>
    private const string DocxModel = """
        {"blocks":[
         {"type":"heading","level":1,"runs":[{"text":"Laudo de Vistoria"}]},
         {"type":"paragraph","runs":[{"text":"Obra: OS64 Ferreira"}]},
         {"type":"paragraph","runs":[{"text":"Data: 01/01/2020"}]},
         {"type":"image","image":"exemplo.png"},
         {"type":"paragraph","runs":[{"text":"Responsável: Eng. 007"}]}
        ]}
        """;


    [Fact]
    public async Task Docx_template_is_filled_with_the_drafts_data_and_photo()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        // The example image is written to the harness root, not into Templates, and embedded in
        // the template.
        new DocxReportWriter().Write(Path.Combine(h.Templates, "laudo.docx"), DocxModel, [OfficeFiles.Png(h.Dir.Combine("exemplo.png"))]);
        h.Unit("casa-azul", "Obra: Edifício Sol 12\nData: 10/03/2026", "fachada.png");

        await h.RunAsync(agent);

        // The delivered file takes the unit folder's name and the template's extension.
        var output = Path.Combine(h.Delivery, "casa-azul.docx");
        var text = OfficeFiles.DocxText(output);
        Assert.Contains("Obra: Edifício Sol 12", text);
        Assert.Contains("Data: 10/03/2026", text);
        // A field the notes don't supply is written as a line of underscores.
        Assert.Contains("Responsável: ____________", text);
        // The photo is read from Drafts/Processados/casa-azul, and the original unit folder must
        // be gone. The single image in the output must match it byte for byte, replacing the
        // example image.
        var photo = File.ReadAllBytes(Path.Combine(h.Drafts, "Processados", "casa-azul", "fachada.png"));
        using (var doc = WordprocessingDocument.Open(output, false))
        using (var image = new MemoryStream())
        {
            doc.MainDocumentPart!.ImageParts.Single().GetStream().CopyTo(image);
            Assert.Equal(photo, image.ToArray());
        }
        Assert.False(Directory.Exists(Path.Combine(h.Drafts, "casa-azul")));
        Assert.Equal(JobStatus.Completed, h.Jobs.GetByStatus(JobStatus.Completed).Single().Status);

        // Catalog and schema are reused by the next run: no second catalog or induction call.
        Assert.True(File.Exists(Path.Combine(h.Templates, TemplatesManifest.CatalogFileName("claude"))));
        Assert.Single(TemplatesManifest.Build(h.Templates).Entries);
        // In the review work mode the field left blank gets its annotation right after it.
        agent.WorkMode = ScheduleWorkMode.DataUpdateWithReview;
        h.Unit("casa-verde", "Obra: Casa Verde 3\nData: 11/03/2026");
        await h.RunAsync(agent);
        var reviewed = OfficeFiles.DocxText(Path.Combine(h.Delivery, "casa-verde.docx"));
        Assert.Contains("Casa Verde 3", reviewed);
        // DocxText joins paragraphs with no separator, so the annotation paragraph appears
        // directly after the underscores.
        Assert.Contains("Responsável: ____________Sugestão (change): informar responsável", reviewed);
        // Both counts cover the two runs together, so the second run made no new catalog or
        // induction call.
        Assert.Equal(1, h.Calls("catalogo"));
        Assert.Equal(1, h.Calls("inducao"));
    }

    [Fact]
    public async Task Xlsx_and_pptx_templates_are_filled_per_unit_by_name_and_one_with_nothing_to_fill_is_written()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        Directory.CreateDirectory(Path.Combine(h.Templates, "planilha"));
        // This template sits in a subfolder named like the unit "planilha", and the PPTX is named
        // like the unit "apresentacao". Each unit is filled into the template that shares its
        // name.
        OfficeFiles.Xlsx(Path.Combine(h.Templates, "planilha", "medicao.xlsx"), ["Medição"], ["Total: 10"]);
        OfficeFiles.Pptx(Path.Combine(h.Templates, "apresentacao.pptx"), ["Capa: Cliente 1"], ["Data: 01/01/2020"]);
        // A header-only sheet gives the pipeline no field to fill. The unit's note lines must
        // still appear in the delivered file.
        OfficeFiles.Xlsx(Path.Combine(h.Templates, "pendencias.xlsx"), ["Item", "Situação"]);
        h.Unit("planilha", "Total: 42");
        h.Unit("apresentacao", "Capa: Cliente 77\nData: 12/03/2026");
        h.Unit("pendencias", "Portão lateral: pintar\nCalha: trocar");

        await h.RunAsync(agent);

        var extractor = new DocumentTextExtractor();
        Assert.Contains("Total: 42", await extractor.ExtractTextAsync(Path.Combine(h.Delivery, "planilha.xlsx")));
        var written = await extractor.ExtractTextAsync(Path.Combine(h.Delivery, "pendencias.xlsx"));
        Assert.Contains("Portão lateral: pintar", written);
        Assert.Contains("Calha: trocar", written);
        var slides = await extractor.ExtractTextAsync(Path.Combine(h.Delivery, "apresentacao.pptx"));
        Assert.Contains("Capa: Cliente 77", slides);
        Assert.Contains("Data: 12/03/2026", slides);
    }

    [Fact]
    public async Task Pdf_template_is_converted_filled_and_delivered_as_pdf_with_its_top_line()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // The header sits 20 points below the top edge of the A4 page; the date line sits lower on
        // the page.
        page.AddText("Prefeitura Municipal", 10, new PdfPoint(50, page.PageSize.Height - 20), font);
        page.AddText("Data: 01/01/2020", 12, new PdfPoint(50, 500), font);
        File.WriteAllBytes(Path.Combine(h.Templates, "formulario.pdf"), builder.Build());
        h.Unit("vistoria", "Data: 15/03/2026");

        await h.RunAsync(agent);

        // A PDF template is delivered only as PDF: no DOCX is left in Delivery. The delivered PDF
        // keeps the header word and carries the new date.
        Assert.False(File.Exists(Path.Combine(h.Delivery, "vistoria.docx")));
        var words = ExtractionTests.PdfWords(Path.Combine(h.Delivery, "vistoria.pdf"));
        Assert.Contains("15/03/2026", words);
        Assert.Contains("Prefeitura", words);
    }

    [Fact]
    public async Task Without_a_fillable_template_the_ai_writes_the_document()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        // Agent leaves Templates empty, so the notes go to the provider, which writes the document
        // itself. The single image part comes from foto.jpg, and no catalog call is made.
        h.Unit("relatorio", "Visita técnica ao canteiro\nSem ocorrências", "foto.jpg");

        await h.RunAsync(agent);

        var output = Path.Combine(h.Delivery, "relatorio.docx");
        Assert.Contains("Visita técnica ao canteiro", OfficeFiles.DocxText(output));
        using var doc = WordprocessingDocument.Open(output, false);
        Assert.Single(doc.MainDocumentPart!.ImageParts);
        Assert.Equal(0, h.Calls("catalogo"));
    }

    [Fact]
    public async Task A_held_run_lock_makes_the_run_busy()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        // The held lock is released when the test ends. A second TryAcquire returning null shows
        // it is held, and the run must then throw ScheduleBusyException.
        using var held = h.Locks.TryAcquire(agent.Id);
        Assert.Null(h.Locks.TryAcquire(agent.Id));
        await Assert.ThrowsAsync<ScheduleBusyException>(() => h.RunAsync(agent));
    }

    [Fact]
    public async Task A_quota_error_blocks_the_provider_and_fails_the_job()
    {
        // With this key the run throws ProviderBlockedException. Exactly one job fails, even
        // though there are two units.
        using var h = new PipelineHarness(apiKey: "sk-quota");
        var agent = h.Agent();
        h.Unit("a", "texto");
        h.Unit("b", "texto");

        await Assert.ThrowsAsync<ProviderBlockedException>(() => h.RunAsync(agent));

        var job = Assert.Single(h.Jobs.GetByStatus(JobStatus.Failed));
        Assert.Contains("Saldo ou cota", job.FailureReason);
        // The draft of the failed unit is not moved.
        Assert.True(Directory.Exists(Path.Combine(h.Drafts, "a")));
    }

    [Fact]
    public async Task A_truncated_answer_fails_its_unit_and_the_next_is_delivered()
    {
        // max_tokens is stored as a provider parameter. The long unit fails with the Truncated
        // message, a "geracao_truncada" entry is logged and its draft folder stays, while the
        // short unit is still delivered.
        using var h = new PipelineHarness(parameters: new Dictionary<string, string> { ["max_tokens"] = "40" });
        var agent = h.Agent();
        h.Unit("a-longo", string.Join(' ', Enumerable.Repeat("palavra", 80)));
        h.Unit("b-curto", "Curto");

        await h.RunAsync(agent);

        var failed = Assert.Single(h.Jobs.GetByStatus(JobStatus.Failed));
        Assert.Equal(DocumentGenerationException.Truncated().Message, failed.FailureReason);
        Assert.Contains(h.Logger.Entries, e => e.Action == "geracao_truncada");
        Assert.True(File.Exists(Path.Combine(h.Delivery, "b-curto.docx")));
        Assert.True(Directory.Exists(Path.Combine(h.Drafts, "a-longo")));
    }
}

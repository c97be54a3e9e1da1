/*
 * Tests batch delivery from one certificate template. The harness writes the template from block
 * JSON and creates the agent. A unit that lists people must yield one DOCX per person. A unit with
 * an ambiguous request must wait for a single decision, and the answer must then steer the next
 * run.
 */
using BribeTo.Extraction;
using DocumentFormat.OpenXml.Packaging;

namespace BribeTo.Tests;

public sealed class BatchDecisionTests
{
    /// <summary>
    /// The assertions expect "Nome:" to be replaced with each person's name and "Curso:" to take
    /// the course given in the unit text.
    /// </summary>
    private const string Certificate = """
        {"blocks":[
         {"type":"heading","level":1,"runs":[{"text":"Certificado"}]},
         {"type":"paragraph","runs":[{"text":"Nome: Aluno 01"}]},
         {"type":"paragraph","runs":[{"text":"Curso: NR 10"}]}
        ]}
        """;

    private static PipelineHarness Harness(out BribeTo.Domain.Entities.Schedule agent)
    {
        var h = new PipelineHarness();
        agent = h.Agent("Certificados-NR");
        new DocxReportWriter().Write(Path.Combine(h.Templates, "certificado.docx"), Certificate, []);
        return h;
    }


    [Fact]
    public async Task A_list_delivers_one_document_per_person_named_by_the_pattern()
    {
        using var h = Harness(out var agent);
        // The two names after "lista:" must give two files, "Documento — Ana Souza.docx" and
        // "Documento — Rui Lima.docx", with no pending decision.
        h.Unit("turma", "Curso: NR 35\nlista: Ana Souza; Rui Lima");

        await h.RunAsync(agent);

        Assert.Contains("Nome: Ana Souza", OfficeFiles.DocxText(Path.Combine(h.Delivery, "Documento — Ana Souza.docx")));
        var rui = OfficeFiles.DocxText(Path.Combine(h.Delivery, "Documento — Rui Lima.docx"));
        Assert.Contains("Nome: Rui Lima", rui);
        Assert.Contains("Curso: NR 35", rui);
        Assert.Equal(2, Directory.GetFiles(h.Delivery).Length);
        Assert.Empty(h.Decisions.Pending());
    }

    [Fact]
    public async Task An_ambiguous_unit_waits_for_one_decision_and_the_answer_is_used_next_run()
    {
        using var h = Harness(out var agent);
        h.Unit("turma", "Curso: NR 35 (pedido ambíguo)\nlista: Ana Souza; Rui Lima");

        await h.RunAsync(agent);
        // Running twice must still leave one pending decision, not one per run.
        await h.RunAsync(agent);

        var decision = Assert.Single(h.Decisions.Pending());
        // The decision must carry "CertificadosNR", although the agent was created as
        // "Certificados-NR".
        Assert.Equal("CertificadosNR", decision.AgentName);
        Assert.Equal(["porPessoa", "unico"], decision.Options.Select(o => o.Id));
        // While waiting: nothing is delivered, no job is left unfinished, and the unit's drafts
        // folder remains.
        Assert.False(Directory.Exists(h.Delivery) && Directory.GetFiles(h.Delivery).Length > 0);
        Assert.Empty(h.Jobs.GetUnfinished());
        Assert.True(Directory.Exists(Path.Combine(h.Drafts, "turma")));

        // Answering "unico" makes the next run deliver one file, named after the unit.
        Assert.True(h.Decisions.TryAnswer(decision.DecisionId, "unico", "app", h.Clock.UtcNow));
        await h.RunAsync(agent);
        Assert.Equal([Path.Combine(h.Delivery, "turma.docx")], Directory.GetFiles(h.Delivery));
        Assert.Contains("Curso: NR 35", OfficeFiles.DocxText(Path.Combine(h.Delivery, "turma.docx")));
    }
}

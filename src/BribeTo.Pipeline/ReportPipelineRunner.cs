/*
 * Runs one agent execution for a schedule. It optionally takes a per-schedule lock, resolves the
 * context, and walks the eligible drafts subfolders in name order, treating each one as a unit.
 * For each unit it reads photos and extracted text, optionally plans a batch (asking the prompter
 * when the plan is ambiguous), opens a tracker job, composes and delivers the documents, moves the
 * folder to Processados, and then runs learning. Most failures mark the job failed and let the
 * loop continue. Cancellation is rethrown, and a provider block becomes ProviderBlockedException,
 * which stops the remaining units.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using BribeTo.AI;
using BribeTo.Core.Prompting;
using BribeTo.Core.Scheduling;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Decisions;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;

namespace BribeTo.Pipeline;

/// <summary>
/// Uma execução de agente: cada subpasta do Rascunho vira um documento na Entrega, acompanhado
/// por um job; a subpasta concluída vai para <c>Rascunho/Processados</c>.
/// </summary>
public sealed class ReportPipelineRunner : IReportJobRunner
{
    /// <summary>
    /// Units excludes this name and MoveToProcessed moves finished folders into it, so a delivered
    /// unit is never read again as input.
    /// </summary>
    public const string ProcessedFolder = "Processados";

    /// <summary>
    /// Files with these extensions go to ReportUnit.Photos and skip text extraction; the match
    /// ignores case.
    /// </summary>
    private static readonly string[] PhotoExtensions = [".png", ".jpg", ".jpeg"];

    private readonly ReportComposer _composer;
    private readonly IReportContextProvider _contextProvider;
    private readonly IReportWriter _writer;
    private readonly IJobTracker _tracker;
    private readonly ILogger<ReportPipelineRunner> _log;
    /// <summary>
    /// Extra writers that Deliver can choose by template extension; _writer is always tried first
    /// and is also the fallback.
    /// </summary>
    private readonly IReadOnlyList<IReportWriter> _writers;
    private readonly IAppLogger _logger;
    /// <summary>
    /// The optional collaborators below turn features off when null: the converter enables PDF
    /// output, the lock prevents overlapping runs, the extractor provides any text, and the
    /// prompter enables batch planning and mail merge.
    /// </summary>
    private readonly IDocxToPdfConverter? _pdfConverter;
    private readonly IScheduleRunLock? _runLock;
    private readonly IDocumentTextExtractor? _extractor;
    private readonly IBatchDecisionPrompter? _prompter;

    public ReportPipelineRunner(
        ReportComposer composer,
        IReportContextProvider contextProvider,
        IReportWriter writer,
        IJobTracker tracker,
        ILogger<ReportPipelineRunner> log,
        IReadOnlyList<IReportWriter>? writers = null,
        IAppLogger? logger = null,
        IDocxToPdfConverter? pdfConverter = null,
        IScheduleRunLock? runLock = null,
        IDocumentTextExtractor? extractor = null,
        IBatchDecisionPrompter? prompter = null)
    {
        _composer = composer ?? throw new ArgumentNullException(nameof(composer));
        _contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _writers = writers ?? [];
        _logger = logger ?? NullAppLogger.Instance;
        _pdfConverter = pdfConverter;
        _runLock = runLock;
        _extractor = extractor;
        _prompter = prompter;
    }

    public async Task RunAsync(Schedule schedule, DateTimeOffset occurrence, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        IDisposable? hold = null;
        // TryAcquire returning null means the schedule is already running. The handle is disposed
        // when the using block ends, even on exceptions; a null hold (no lock configured) is
        // allowed by using.
        if (_runLock is not null) hold = _runLock.TryAcquire(schedule.Id) ?? throw new ScheduleBusyException(schedule.Name);
        using (hold)
        {
            var context = _contextProvider.Resolve(schedule);
            if (context is null)
            {
                _log.LogWarning("Agente '{Name}' sem pastas ou provedor utilizável; execução ignorada.", schedule.Name);
                _logger.Warning($"Agente '{schedule.Name}': configure as pastas e um provedor habilitado (com chave e modelo).", "agente_sem_contexto", schedule.Id);
                return;
            }
            // Units run one after another, and cancellation is checked before each one starts.
            foreach (var folder in Units(context.DraftsPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await RunUnitAsync(schedule, context, folder, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Subpastas do Rascunho, menos <c>Processados</c> e nomes iniciados por <c>_</c> ou <c>.</c>.</summary>
    private static IEnumerable<string> Units(string draftsPath) => !Directory.Exists(draftsPath) ? [] :
        Directory.GetDirectories(draftsPath)
            .Where(d => Path.GetFileName(d) is var n && !n.Equals(ProcessedFolder, StringComparison.OrdinalIgnoreCase)
                        && !n.StartsWith('_') && !n.StartsWith('.'))
            .Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used by both ReadUnitAsync and Question, so the decision hash covers exactly the files that
    /// feed the report.
    /// </summary>
    private static bool IsInput(string file) => Path.GetFileName(file) is var n
        && !n.StartsWith("~$", StringComparison.Ordinal) && !n.StartsWith('_') && !n.StartsWith('.')
        && !n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the unit text from the non-photo files the extractor accepts, one "## name" section
    /// per non-blank result, joined by blank lines. For example, a.docx giving " X " and b.pdf
    /// giving "" yields "## a.docx\nX". Files the extractor cannot read are silently left out.
    /// </summary>
    private async Task<ReportUnit> ReadUnitAsync(string folder, CancellationToken ct)
    {
        var files = Directory.GetFiles(folder).Where(IsInput).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var photos = files.Where(f => PhotoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToList();
        var texts = new List<string>();
        foreach (var file in files.Except(photos))
        {
            // The comparison with true also skips every file when no extractor is configured.
            if (_extractor?.CanExtract(file) != true) continue;
            var text = await _extractor.ExtractTextAsync(file, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text)) texts.Add($"## {Path.GetFileName(file)}\n{text.Trim()}");
        }
        return new ReportUnit(Path.GetFileName(folder), folder, string.Join("\n\n", texts), photos);
    }

    private async Task RunUnitAsync(Schedule schedule, ReportContext context, string folder, CancellationToken ct)
    {
        var unit = await ReadUnitAsync(folder, ct).ConfigureAwait(false);
        // A unit with no text and no photos gets no job and is not moved, so it is looked at again
        // on every run.
        if (unit.Text.Length == 0 && unit.Photos.Count == 0) return;

        // Stays null until Begin, so a failure during planning reaches Fail with null and a job is
        // created there.
        string? jobId = null;
        try
        {
            BatchPlan? mailMerge = null;
            // A null plan from PlanAsync means no batch handling applies and the unit is composed
            // normally.
            if (_prompter is not null && await _composer.PlanAsync(context, unit, ct).ConfigureAwait(false) is { } plan)
            {
                if (plan.Ambiguous)
                {
                    var answer = await _prompter.AskAsync(Question(schedule, unit, plan), ct).ConfigureAwait(false);
                    // No answer yet: the unit returns without a job and stays in the drafts
                    // folder, and the next run rebuilds the same question from unchanged files.
                    if (answer is null)
                    {
                        _logger.Info($"Agente '{schedule.Name}': '{unit.Name}' aguarda a decisão de gerar um documento por pessoa ou um único.", "decisao_pendente", schedule.Id);
                        return;
                    }
                    // Any answer other than the per-person option keeps the plan's own PerPerson
                    // value.
                    plan = answer == PerPersonOption ? plan with { PerPerson = true } : plan;
                }
                if (plan.PerPerson) mailMerge = plan;
            }

            jobId = _tracker.Begin(schedule.Id, unit.Name);
            // Progress runs 10 (reading), then the composer's own steps through the callback, then
            // 90 (delivering) and 95 (learning).
            _tracker.Update(jobId, "Lendo os rascunhos", 10);
            var composed = await _composer.ComposeAsync(context, unit, (step, percent) => _tracker.Update(jobId, step, percent), ct, mailMerge).ConfigureAwait(false);
            _tracker.Update(jobId, "Entregando", 90);
            var delivered = Deliver(context, unit, composed);
            // The folder moves only after delivery succeeds. Learning runs after the move, so if
            // it throws, the generic catch marks the job failed even though the documents are
            // already delivered and the folder is in Processados.
            MoveToProcessed(context.DraftsPath, folder);
            _tracker.Update(jobId, "Aprendendo com o documento", 95);
            await _composer.LearnAfterDeliveryAsync(context, unit, composed, delivered, ct).ConfigureAwait(false);
            _tracker.Complete(jobId);
            _logger.Info($"Agente '{schedule.Name}': '{unit.Name}' entregue em {string.Join(", ", delivered.Select(Path.GetFileName))}.", "documento_entregue", schedule.Id);
        }
        catch (DocumentGenerationException ex)
        {
            // The exception message goes to the job unchanged; the loop then continues with the
            // next unit.
            Fail(jobId, schedule, unit, ex.Message);
            _logger.Error($"Agente '{schedule.Name}': '{unit.Name}' não foi gerado.", "geracao_falhou", schedule.Id, ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation that happens before Begin leaves no job to fail; rethrowing ends
            // RunAsync.
            if (jobId is not null) _tracker.Fail(jobId, "Execução cancelada.");
            throw;
        }
        catch (Exception ex) when (IsProviderBlock(ex))
        {
            Fail(jobId, schedule, unit, ProviderErrors.Describe(ex));
            _logger.Warning($"Agente '{schedule.Name}': provedor bloqueado; a execução será retomada.", "provedor_bloqueado", schedule.Id, ex.Message);
            // Rethrowing stops the remaining units, which stay in the drafts folder for a later
            // run.
            throw new ProviderBlockedException(schedule.Name);
        }
        catch (Exception ex)
        {
            // Any other error is recorded with the full exception text in the app log, and the
            // next unit still runs.
            Fail(jobId, schedule, unit, ProviderErrors.Describe(ex));
            _log.LogError(ex, "Falha ao gerar '{Unit}' do agente '{Name}'.", unit.Name, schedule.Name);
            _logger.Error($"Agente '{schedule.Name}': falha ao gerar '{unit.Name}'.", "geracao_falhou", schedule.Id, ex.ToString());
        }
    }

    /// <summary>Falha antes do job (no plano do lote) ainda deixa um job falho, para o painel mostrar.</summary>
    private void Fail(string? jobId, Schedule schedule, ReportUnit unit, string reason) =>
        _tracker.Fail(jobId ?? _tracker.Begin(schedule.Id, unit.Name), reason);

    /// <summary>
    /// This is the option id sent in BatchQuestion and compared with the prompter's answer.
    /// </summary>
    private const string PerPersonOption = "porPessoa";

    /// <summary>
    /// A pergunta do lote ambíguo, com id e chave estáveis (agendamento, unidade e conteúdo dos
    /// arquivos), para a próxima execução achar a mesma decisão.
    /// </summary>
    private static BatchQuestion Question(Schedule schedule, ReportUnit unit, BatchPlan plan)
    {
        // The hash covers the schedule id, the unit name, and each input file's name and bytes in
        // ordinal order. Renaming or editing any file produces a new key, so an earlier decision
        // no longer matches.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes($"{schedule.Id}|{unit.Name}|"));
        foreach (var file in Directory.GetFiles(unit.Folder).Where(IsInput).Order(StringComparer.Ordinal))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file)));
            hash.AppendData(File.ReadAllBytes(file));
        }
        // SHA-256 yields 64 hex characters; InputKey keeps the first 32, and DecisionId uses the
        // first 16 of those.
        var inputKey = Convert.ToHexString(hash.GetHashAndReset())[..32];
        return new BatchQuestion(
            DecisionId: "lote-" + inputKey[..16],
            InputKey: inputKey,
            ScheduleId: schedule.Id,
            AgentName: schedule.Name.Replace("-", string.Empty),
            Title: $"Como gerar '{unit.Name}'?",
            Message: $"O agente '{schedule.Name}' não tem certeza se gera um documento para cada pessoa da lista ou um único documento ({plan.Reason}).",
            Options: [new BatchOption(PerPersonOption, "Um documento para cada pessoa"), new BatchOption("unico", "Um único documento")]);
    }

    /// <summary>
    /// Circuit-open errors and faults classified as credential, quota or overload count as blocks
    /// that halt the run; other provider errors fail only the current unit.
    /// </summary>
    private static bool IsProviderBlock(Exception ex) => ex is CircuitOpenException
        || ProviderErrors.Classify(ProviderErrors.StatusCodeOf(ex), ex.Message) is ProviderFault.Credential or ProviderFault.Quota or ProviderFault.Overload;

    /// <summary>
    /// Grava o conteúdo redigido com o escritor da extensão do modelo (senão DOCX) e converte em PDF
    /// o DOCX preenchido de um modelo PDF, quando o conversor está disponível.
    /// </summary>
    private IReadOnlyList<string> Deliver(ReportContext context, ReportUnit unit, ComposedReport composed)
    {
        Directory.CreateDirectory(context.DeliveryPath);
        // Text content is written as a single file named after the unit. The first writer whose
        // Extension matches TemplateExtension wins, and _writer comes first in that search; a
        // template extension with no writer falls back to _writer's extension.
        if (composed.Content is { } content)
        {
            var writer = _writers.Prepend(_writer).FirstOrDefault(w => w.Extension.Equals(composed.TemplateExtension, StringComparison.OrdinalIgnoreCase)) ?? _writer;
            var path = Path.Combine(context.DeliveryPath, unit.Name + writer.Extension);
            writer.Write(path, content, unit.Photos);
            return [path];
        }
        // Without a PDF template or an available converter, the composer's files are returned as
        // they are.
        if (!composed.FromPdfTemplate || _pdfConverter is not { IsAvailable: true }) return composed.Files;
        return composed.Files.Select(docx =>
        {
            // Each DOCX becomes a PDF with the same name (for example Joao.docx becomes Joao.pdf),
            // and the DOCX is deleted after conversion.
            var pdf = Path.ChangeExtension(docx, ".pdf");
            _pdfConverter.Convert(docx, pdf);
            File.Delete(docx);
            return pdf;
        }).ToList();
    }

    private static void MoveToProcessed(string draftsPath, string folder)
    {
        var processed = Path.Combine(draftsPath, ProcessedFolder);
        Directory.CreateDirectory(processed);
        var target = Path.Combine(processed, Path.GetFileName(folder));
        // When a folder with the same name was already processed, the new one gets "_" plus the
        // local time formatted yyyyMMdd-HHmmss, so the earlier copy is kept.
        if (Directory.Exists(target)) target += "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.Move(folder, target);
    }
}

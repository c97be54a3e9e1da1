/*
 * Builds the report pipeline on a temporary database and folder for one test, exposing each store
 * and service so tests can set up agents and draft units, run them and inspect jobs, logs and
 * provider requests. The constructor stores a Claude provider configuration whose API key is
 * protected with the same protector the context provider reads it with. The runner and composer
 * share the extractor, clock and logger. Provider calls go through a recording wrapper, so each
 * GenerationRequest lands in Requests. Dispose removes the database and folders.
 */
using System.Text;
using BribeTo.AI;
using BribeTo.Core.Resilience;
using BribeTo.Core.Templates;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;
using BribeTo.Extraction;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Persistence;
using BribeTo.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;

namespace BribeTo.Tests;

/// <summary>
/// The report pipeline joined as the service's Program.cs joins it, on a temporary database and folders, with
/// the AI stand-in answering; the only change is a short retry delay.
/// </summary>
internal sealed class PipelineHarness : IDisposable
{
    public TestDb Db { get; } = new();
    public TempDir Dir { get; } = new();
    public ListLogger Logger { get; } = new();
    public FixedClock Clock { get; } = new(DateTimeOffset.UtcNow);
    public ScheduleStore Schedules { get; }
    public JobStore Jobs { get; }
    public IBatchDecisionStore Decisions { get; }
    public ContextMemoryStore Memory { get; }
    public IReportContextProvider Contexts { get; }
    /// <summary>Every request the runs sent to the provider, in order.</summary>
    public List<GenerationRequest> Requests { get; } = [];
    public ReportComposer Composer { get; }
    public ReportPipelineRunner Runner { get; }
    public FileScheduleRunLock Locks { get; }
    public AIProviderConfigStore Providers { get; }
    public AIProviderRegistry Registry { get; }
    public DpapiSecretProtector Protector { get; } = new();
    public PersonalityLearningService Personality { get; }
    public ContextMemoryService ContextMemory { get; }

    public PipelineHarness(string apiKey = "sk-teste", IReadOnlyDictionary<string, string>? parameters = null)
    {
        // The value is discarded; the line only makes the property be evaluated before any store
        // or provider is built.
        _ = StandInHost.Url;
        var factory = Db.Factory;
        Schedules = new ScheduleStore(factory);
        Jobs = new JobStore(factory);
        Memory = new ContextMemoryStore(factory);
        Decisions = new BatchDecisionStore(factory);
        var providers = Providers = new AIProviderConfigStore(factory);
        var protector = Protector;
        var config = new AIProviderConfig
        {
            Type = AIProviderType.Claude, Enabled = true, SelectedModel = "claude-sonnet-4-6",
            ApiKeyProtected = Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(apiKey))),
        };
        // A null parameters argument is treated as empty; otherwise each pair (for example
        // max_tokens) is copied into the config before it is saved.
        foreach (var (k, v) in parameters ?? new Dictionary<string, string>()) config.Parameters[k] = v;
        providers.Upsert(config);

        var registry = Registry = new AIProviderRegistry(AIProviderRegistry.CreateSharedHttpClient(), Clock,
            new ResilienceOptions { BaseDelay = TimeSpan.FromMilliseconds(1) }, Logger);
        var extractor = new DocumentTextExtractor();
        // Wrapping the real context provider makes every generation the runner starts go through
        // Recording.
        Contexts = new Recording(new ScheduleReportContextProvider(providers, protector, registry), Requests);
        Composer = new ReportComposer(extractor, new TemplateLearningService(new TemplateLearningStore(factory)),
            Personality = new PersonalityLearningService(new PersonalityLearningStore(factory), Clock), ContextMemory = new ContextMemoryService(Memory, Clock),
            Clock, Logger,
            model: new DocxModelReader(),
            review: null,
            compliance: new ComplianceVerificationService(Memory, Clock, Logger),
            fillSchemas: new FillSchemaStore(factory),
            fillEngine: new CompositeTemplateFillEngine(Array.Empty<ITemplateFillEngine>()),
            pdfTemplateConverter: new PdfDocxTemplateConverter());
        Locks = new FileScheduleRunLock(Dir.Combine("locks"));
        Runner = new ReportPipelineRunner(Composer, Contexts, new DocxReportWriter(), new JobStoreJobTracker(Jobs, Clock),
            NullLogger<ReportPipelineRunner>.Instance,
            writers: [new PdfReportWriter(), new XlsxReportWriter()],
            logger: Logger,
            pdfConverter: new SyncfusionDocxToPdfConverter(SyncfusionLicense.Register(SyncfusionLicense.Resolve(""))),
            runLock: Locks,
            extractor: extractor,
            prompter: new DeferringBatchDecisionPrompter(Decisions, Clock));
    }

    /// <summary>
    /// Recomputed on each access under the temporary folder; none of these folders is created here.
    /// </summary>
    public string Templates => Dir.Combine("Modelos");
    public string Drafts => Dir.Combine("Rascunho");
    public string Delivery => Dir.Combine("Entrega");

    /// <summary>A saved agent over this harness's folders.</summary>
    public Schedule Agent(string name = "Laudos")
    {
        // Only Templates and Drafts are created; Delivery is not.
        Directory.CreateDirectory(Templates);
        Directory.CreateDirectory(Drafts);
        var schedule = new Schedule
        {
            Name = name, TemplatesPath = Templates, DraftsPath = Drafts, DeliveryPath = Delivery,
            Providers = { AIProviderType.Claude },
        };
        Schedules.Upsert(schedule);
        return schedule;
    }

    /// <summary>A draft unit: a subfolder of Rascunho with a notes file and optional photos.</summary>
    public string Unit(string name, string notes, params string[] photos)
    {
        // A unit is named by its folder under Drafts. The notes always go into notas.txt, and each
        // photo is a 60×40 blank PNG.
        var folder = Path.Combine(Drafts, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notas.txt"), notes);
        foreach (var photo in photos) OfficeFiles.Png(Path.Combine(folder, photo), 60, 40);
        return folder;
    }

    /// <summary>
    /// Counts logged entries whose Action equals the purpose, such as "catalogo" or "inducao".
    /// </summary>
    public int Calls(string purpose) => Logger.Entries.Count(e => e.Action == purpose);

    public Task RunAsync(Schedule schedule) => Runner.RunAsync(schedule, Clock.UtcNow, CancellationToken.None);

    /// <summary>Hands the runner the program's context with its provider recording each request.</summary>
    private sealed class Recording(IReportContextProvider inner, List<GenerationRequest> requests) : IReportContextProvider, IAIProvider
    {
        /// <summary>
        /// Set by Resolve. Type, ListModelsAsync and Capabilities dereference it, so they need a
        /// successful Resolve first.
        /// </summary>
        private IAIProvider _provider = null!;

        public ReportContext? Resolve(Schedule schedule)
        {
            var context = inner.Resolve(schedule);
            if (context is null) return null;
            _provider = context.Provider;
            // A null context is passed through unchanged. Otherwise a copy of the context replaces
            // its provider with this wrapper, so generation reaches GenerateAsync below.
            return context with { Provider = this };
        }

        public AIProviderType Type => _provider.Type;
        public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken ct = default) => _provider.ListModelsAsync(apiKey, ct);
        public Domain.AI.ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selected = null) => _provider.Capabilities(models, selected);

        public Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken ct = default)
        {
            // The lock on the shared list keeps additions from interleaving if generations
            // overlap. The request is recorded before it is forwarded.
            lock (requests) requests.Add(request);
            return _provider.GenerateAsync(apiKey, request, ct);
        }
    }

    public void Dispose()
    {
        // The database is disposed before the folder.
        Db.Dispose();
        Dir.Dispose();
    }
}

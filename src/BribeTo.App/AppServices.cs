/*
 * Builds the application's dependency container, where every store opens connections through one
 * SqliteConnectionFactory. That factory is created under a cross-process lock, which covers
 * getting the database key and running migrations before any store receives it. Services are
 * registered as factory lambdas, so nothing is constructed until first resolved, and registration
 * order does not limit dependencies. Stores feed the learning, memory, review and compliance
 * services, which feed ReportComposer and then ReportPipelineRunner with its writers, converter,
 * run lock and decision prompter. View models sit on top and are mostly transient.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using BribeTo.AI;
using BribeTo.Domain.Abstractions;
using BribeTo.Extraction;
using BribeTo.Infrastructure.Windows;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Pipeline;
using BribeTo.Presentation;
using BribeTo.Presentation.Updates;
using BribeTo.Core.Resilience;
using BribeTo.Core.Templates;
using BribeTo.Persistence;
using BribeTo.RemoteAccess;
using BribeTo.Security.Abstractions;
using BribeTo.Security.Activation;
using BribeTo.Security.Database;
using BribeTo.Security.Fingerprint;
using BribeTo.Security.Passwords;
using BribeTo.Security.Unlock;
using BribeTo.Service;

namespace BribeTo.App;

/// <summary>
/// Holds the compiled unlock public key and the code that assembles the container and its database
/// connection factory.
/// </summary>
internal static class AppServices
{
    /// <summary>A chave pública de desbloqueio compilada no produto (a mesma do serviço).</summary>
    internal const string UnlockPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIczH64k/TFG1LqfzdDde+tq4U7nGUtAELk3Zu3fRUgdJtfAe/wy/l1KcUCXXJcBDyJU7+1hW6BR5eJ3S2BX/SA==";

    /// <summary>
    /// Returns a provider built without scope or build-time validation, so a missing or circular
    /// registration only shows up when the affected service is first resolved.
    /// </summary>
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();

        // The connection factory is a singleton, so CreateFactory's lock, key handling and
        // migration run once per provider, on the first resolve of anything that needs a store.
        services.AddSingleton(_ => CreateFactory());

        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<ISecretProtector>(_ => new DpapiSecretProtector());
        services.AddSingleton<IPasswordHasher>(_ => new Pbkdf2PasswordHasher(210_000));
        services.AddSingleton(sp => new ScheduleStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new AIProviderConfigStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new SettingsStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new JobStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new TemplateLearningStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        // The interface registration forwards to the concrete singleton so both resolve to the
        // same object; constructing a new store here would give interface callers a second
        // instance with separate state. The personality, context memory and batch decision stores
        // below follow the same pattern.
        services.AddSingleton<ITemplateLearningStore>(sp => sp.GetRequiredService<TemplateLearningStore>());
        services.AddSingleton(sp => new PersonalityLearningStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton<IPersonalityLearningStore>(sp => sp.GetRequiredService<PersonalityLearningStore>());
        services.AddSingleton(sp => new ContextMemoryStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton<IContextMemoryStore>(sp => sp.GetRequiredService<ContextMemoryStore>());
        services.AddSingleton(sp => new LogStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new StatisticsService(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton(sp => new BatchDecisionStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton<IBatchDecisionStore>(sp => sp.GetRequiredService<BatchDecisionStore>());
        services.AddSingleton<IAppLogger>(sp => new ChannelAppLogger(
            sp.GetRequiredService<LogStore>(), 1000));

        services.AddSingleton(sp => new DisclaimerService(sp.GetRequiredService<SettingsStore>()));

        // IAlertSnoozeStore is registered on a later line; that works because this lambda runs
        // only when ProviderAlertService is first requested, after every registration is in place.
        services.AddSingleton(sp => new ProviderAlertService(
            sp.GetRequiredService<LogStore>(),
            sp.GetRequiredService<IAlertSnoozeStore>()));

        services.AddSingleton<IAlertSnoozeStore>(sp => new SettingsAlertSnoozeStore(sp.GetRequiredService<SettingsStore>()));

        services.AddSingleton<ISkippedVersionStore>(sp => new SettingsSkippedVersionStore(
            sp.GetRequiredService<SettingsStore>()));

        services.AddSingleton(sp => new UpdateChecker(
            AppVersion.Current,
            sp.GetRequiredService<ISkippedVersionStore>()));
        // Fetcher and installer each own an HttpClient because Timeout is set per client: the
        // version check gives up after 15 seconds, while the installer's transfer may take up to
        // 10 minutes.
        services.AddSingleton(_ => new UpdateFetcher(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) },
            "https://vendor.example/version.json"));
        services.AddSingleton(_ => new UpdateInstaller(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) }));
        // Depends on IReportContextProvider and ReportComposer, which are registered further down;
        // resolution order, not registration order, decides when they are built.
        services.AddSingleton(sp => new CatalogAutoUpdater(
            sp.GetRequiredService<ScheduleStore>(),
            sp.GetRequiredService<IReportContextProvider>(),
            sp.GetRequiredService<ReportComposer>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<IAppLogger>()));

        // Segredos compilados: nunca lidos do ambiente de runtime.
        services.AddSingleton(_ => new UnlockCodeVerifier(UnlockPublicKey));
        services.AddSingleton<IMachineComponentsProvider>(_ => new WindowsMachineComponentsProvider());
        services.AddSingleton<IActivationStorage>(_ => new FileActivationStorage());
        // ActivationManager combines the DPAPI protector, the Windows machine components and
        // file-based activation storage, and shares the same IClock singleton as the unlock and
        // job services.
        services.AddSingleton(sp => new ActivationManager(
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetRequiredService<IMachineComponentsProvider>(),
            sp.GetRequiredService<IActivationStorage>(),
            sp.GetRequiredService<IClock>(),
            2));

        // Password checks go through the PBKDF2 hasher and unlock codes through the verifier built
        // from the compiled public key, both against values kept in SettingsStore.
        services.AddSingleton(sp => new ConfigAccessService(
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<IPasswordHasher>(),
            sp.GetRequiredService<UnlockCodeVerifier>(),
            sp.GetRequiredService<IClock>()));

        services.AddSingleton(sp => new AIProviderRegistry(
            AIProviderRegistry.CreateSharedHttpClient(),
            sp.GetRequiredService<IClock>(),
            logger: sp.GetRequiredService<IAppLogger>()));

        // Leitura local das fontes.
        services.AddSingleton<IDocumentTextExtractor, DocumentTextExtractor>();
        services.AddSingleton<IModelDocumentReader, DocxModelReader>();
        services.AddSingleton(sp => new TemplateLearningService(
            sp.GetRequiredService<ITemplateLearningStore>()));
        services.AddSingleton(sp => new PersonalityLearningService(
            sp.GetRequiredService<IPersonalityLearningStore>(),
            sp.GetRequiredService<IClock>()));
        services.AddSingleton(sp => new ContextMemoryService(
            sp.GetRequiredService<IContextMemoryStore>(),
            sp.GetRequiredService<IClock>()));
        services.AddSingleton(sp => new DocumentReviewService(
            sp.GetRequiredService<IContextMemoryStore>(),
            sp.GetRequiredService<IClock>()));
        // Segunda verificação de conformidade pós-preenchimento.
        services.AddSingleton(sp => new ComplianceVerificationService(
            sp.GetRequiredService<IContextMemoryStore>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IAppLogger>()));
        services.AddSingleton<IFillSchemaStore>(sp => new FillSchemaStore(
            sp.GetRequiredService<SqliteConnectionFactory>()));
        services.AddSingleton<ITemplateFillEngine>(sp => new CompositeTemplateFillEngine(
            System.Array.Empty<ITemplateFillEngine>()));
        services.AddSingleton<IPdfTemplateConverter>(_ => new PdfDocxTemplateConverter());
        // Named arguments bind by parameter name, so they can be reordered freely; the positional
        // arguments before them, including the null, must stay in their current order.
        services.AddSingleton(sp => new ReportComposer(
            sp.GetRequiredService<IDocumentTextExtractor>(),
            sp.GetRequiredService<TemplateLearningService>(),
            sp.GetRequiredService<PersonalityLearningService>(),
            sp.GetRequiredService<ContextMemoryService>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IAppLogger>(),
            sp.GetRequiredService<IModelDocumentReader>(),
            null,
            compliance: sp.GetRequiredService<ComplianceVerificationService>(),
            fillSchemas: sp.GetRequiredService<IFillSchemaStore>(),
            fillEngine: sp.GetRequiredService<ITemplateFillEngine>(),
            pdfTemplateConverter: sp.GetRequiredService<IPdfTemplateConverter>()));
        // DOCX is the single IReportWriter registration; the PDF and XLSX writers are registered
        // only by concrete type and reach ReportPipelineRunner through its separate writer array.
        services.AddSingleton<IReportWriter>(_ => new DocxReportWriter());
        services.AddSingleton(_ => new PdfReportWriter());
        services.AddSingleton(_ => new XlsxReportWriter());
        // Registro Syncfusion antes do conversor. Chave vem das configurações.
        services.AddSingleton<IDocxToPdfConverter>(sp =>
            new SyncfusionDocxToPdfConverter(
                SyncfusionLicense.Register(
                    SyncfusionLicense.Resolve(
                        sp.GetRequiredService<SettingsStore>()
                          .Get("syncfusion_license_key")))));

        // Job tracking writes through JobStore, the same singleton that DashboardViewModel reads.
        services.AddSingleton<IJobTracker>(sp => new JobStoreJobTracker(sp.GetRequiredService<JobStore>(), sp.GetRequiredService<IClock>()));
        // Gives the pipeline and the catalog updater access to stored provider configuration, the
        // secret protector and the provider registry.
        services.AddSingleton<IReportContextProvider>(sp => new ScheduleReportContextProvider(
            sp.GetRequiredService<AIProviderConfigStore>(),
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetRequiredService<AIProviderRegistry>()));
        // Lock files go in the locks folder under SharedAppData.Root, a path built from that root
        // rather than read from settings.
        services.AddSingleton<IScheduleRunLock>(_ => new FileScheduleRunLock(Path.Combine(SharedAppData.Root, "locks")));
        services.AddSingleton<Presentation.BatchDecisionUiHost>();
        // ShowOrDeferAsync is bound to the singleton BatchDecisionUiHost, so every prompt goes
        // through that one host instance; the machine name is captured once, when the prompter is
        // built.
        services.AddSingleton<IBatchDecisionPrompter>(sp => new LocalBatchDecisionPrompter(
            sp.GetRequiredService<IBatchDecisionStore>(),
            sp.GetRequiredService<IClock>(),
            Environment.MachineName,
            sp.GetRequiredService<Presentation.BatchDecisionUiHost>().ShowOrDeferAsync));
        // The Microsoft logger is NullLogger, so anything the runner writes there is discarded; it
        // also receives IAppLogger. Resolving the runner builds the DOCX-to-PDF converter, whose
        // license key is read from settings and registered once at that point, so later changes to
        // the key need a new provider.
        services.AddSingleton(sp => new ReportPipelineRunner(
            sp.GetRequiredService<ReportComposer>(),
            sp.GetRequiredService<IReportContextProvider>(),
            sp.GetRequiredService<IReportWriter>(),
            sp.GetRequiredService<IJobTracker>(),
            NullLogger<ReportPipelineRunner>.Instance,
            new IReportWriter[]
            {
                sp.GetRequiredService<PdfReportWriter>(),
                sp.GetRequiredService<XlsxReportWriter>(),
            },
            sp.GetRequiredService<IAppLogger>(),
            sp.GetRequiredService<IDocxToPdfConverter>(),
            sp.GetRequiredService<IScheduleRunLock>(),
            sp.GetRequiredService<IDocumentTextExtractor>(),
            sp.GetRequiredService<IBatchDecisionPrompter>()));

        // Adaptadores da aplicação para o canal "Acesso remoto".
        services.AddSingleton<IKeyValueStore>(sp => new SettingsKeyValueStore(sp.GetRequiredService<SettingsStore>()));
        services.AddSingleton<IRemoteServerStateStore>(sp => new KeyValueRemoteServerStateStore(
            sp.GetRequiredService<IKeyValueStore>()));
        services.AddSingleton<ServerIdentityProvider>();
        // BRIBETO_RELAY_URL replaces the built-in base address only when it is set and non-empty;
        // null or empty falls back. HttpClient resolves relative paths against BaseAddress, so an
        // override without a trailing slash loses its last segment.
        services.AddSingleton(_ => new RelayClient(new System.Net.Http.HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIBETO_RELAY_URL") is { Length: > 0 } relay ? relay : "https://relay.example/api/v1/"),
            Timeout = TimeSpan.FromSeconds(30),
        }));
        // Backup reaches the schedule, provider, settings and learning stores by concrete type, so
        // it shares the same singleton instances the rest of the app uses, and also gets the
        // secret protector.
        services.AddSingleton(sp => new BackupService(
            sp.GetRequiredService<ScheduleStore>(),
            sp.GetRequiredService<AIProviderConfigStore>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<TemplateLearningStore>(),
            sp.GetRequiredService<PersonalityLearningStore>(),
            sp.GetRequiredService<ContextMemoryStore>(),
            sp.GetRequiredService<ISecretProtector>()));

        // Transient, so each resolve gets a fresh view model over the shared JobStore.
        services.AddTransient(sp => new DashboardViewModel(
            sp.GetRequiredService<JobStore>()));
        // SchedulesViewModel is the only singleton view model, so its state persists across
        // resolves for the life of the provider.
        services.AddSingleton(sp => new SchedulesViewModel(
            sp.GetRequiredService<ScheduleStore>(),
            sp.GetRequiredService<ITemplateLearningStore>(),
            sp.GetRequiredService<IPersonalityLearningStore>(),
            sp.GetRequiredService<IContextMemoryStore>(),
            sp.GetRequiredService<AIProviderConfigStore>()));
        services.AddTransient(sp => new SettingsViewModel(
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<IPasswordHasher>()));
        // Each new remote access view model shares the singleton RelayClient and its single
        // HttpClient.
        services.AddTransient(sp => new RemoteAccessViewModel(
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<IRemoteServerStateStore>(),
            sp.GetRequiredService<RelayClient>(),
            sp.GetRequiredService<IClock>()));
        services.AddTransient(sp => new ProviderConfigViewModel(
            sp.GetRequiredService<AIProviderConfigStore>(),
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetRequiredService<AIProviderRegistry>()));
        services.AddTransient(sp => new BackupViewModel(
            sp.GetRequiredService<BackupService>(),
            sp.GetRequiredService<SettingsStore>()));
        services.AddTransient(sp => new RegistrosViewModel(
            sp.GetRequiredService<LogStore>()));
        services.AddTransient(sp => new StatisticsViewModel(
            sp.GetRequiredService<StatisticsService>()));

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The using keeps the init lock held for the whole method, so key creation and migration both
    /// finish before another process can start them; the lock is released even if either step
    /// throws.
    /// </summary>
    private static SqliteConnectionFactory CreateFactory()
    {
        // Mutex cross-process: processos que compartilham o banco não criam a chave ao mesmo tempo.
        using var initLock = SharedAppData.AcquireInitLock();
        // Builds its own DpapiSecretProtector and key store instead of resolving them, because
        // this runs inside the container's first resolve of the factory; GetOrCreateKey returns
        // the key passed to the connection factory.
        byte[] dbKey = new DatabaseKeyManager(new DpapiSecretProtector(), new FileDatabaseKeyStore()).GetOrCreateKey();
        var factory = new SqliteConnectionFactory(SharedAppData.DatabasePath, dbKey);
        // Migration completes before the factory is returned, so no store resolved afterwards sees
        // an unmigrated schema.
        new Migrator(factory).Run();
        return factory;
    }
}

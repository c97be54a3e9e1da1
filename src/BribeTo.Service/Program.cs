/*
 * Runs the executable either as a one-shot service-control command or as a long-running Windows
 * service host. When the first argument is a recognised lifecycle verb, the matching controller
 * call runs and its return value becomes the process exit code, and no host is built. Otherwise
 * each component is registered as a lazily built singleton, and the host runs until shutdown. Most
 * stores hang off one keyed SQLite connection factory that is created and migrated on first
 * resolution. Several instances are deliberately shared, so the scheduler, remote access and the
 * report pipeline all work on the same schedule, settings and batch-decision data.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BribeTo.AI;
using BribeTo.Core.Scheduling;
using BribeTo.Core.Templates;
using BribeTo.Domain.Abstractions;
using BribeTo.Extraction;
using BribeTo.Persistence;
using BribeTo.Pipeline;
using BribeTo.RemoteAccess;
using BribeTo.Security.Abstractions;
using BribeTo.Security.Database;
using BribeTo.Security.Passwords;
using BribeTo.Security.Unlock;
using BribeTo.Infrastructure.Windows;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Presentation;

namespace BribeTo.Service;

internal class Program {
    static int Main(string[] args) {
        // Service-lifecycle verbs are handled before the host starts.
        if (args.Length > 0) {
            // Matching ignores case, so "Install" and "INSTALL" both take the install branch. Any
            // other first argument, or none at all, falls through to host startup, and the full
            // args array is handed to the host builder.
            switch (args[0].ToLowerInvariant()) {
                case "install": return WindowsServiceController.Install();
                case "uninstall": return WindowsServiceController.Uninstall();
                case "start": return WindowsServiceController.Start();
                case "stop": return WindowsServiceController.Stop();
            }
        }

        var builder = Host.CreateApplicationBuilder(args);
        // The service name set here is the name the host reports when it runs under the Windows
        // service control manager.
        builder.Services.AddWindowsService(options => options.ServiceName = "BribeTo");

        // Infrastructure.
        builder.Services.AddSingleton(_ => CreateConnectionFactory());
        builder.Services.AddSingleton<ISecretProtector>(_ => new DpapiSecretProtector());
        // The stores in this section all resolve the same SqliteConnectionFactory singleton.
        // Whichever is resolved first triggers CreateConnectionFactory, and with it key retrieval
        // and migration, once per process.
        builder.Services.AddSingleton(sp => new ScheduleStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton(sp => new AIProviderConfigStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton(sp => new SettingsStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton<ITemplateLearningStore>(sp => new TemplateLearningStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton<IPersonalityLearningStore>(sp => new PersonalityLearningStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton<IContextMemoryStore>(sp => new ContextMemoryStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton(sp => new JobStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        // IClock is registered further down, which works because these lambdas only run when a
        // service is first resolved, after every registration has been made.
        builder.Services.AddSingleton(sp => new StartupJobRecovery(sp.GetRequiredService<JobStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton(sp => new LogStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton<IAppLogger>(sp => new ChannelAppLogger(sp.GetRequiredService<LogStore>(), 1000));
        builder.Services.AddSingleton<IBatchDecisionStore>(sp => new BatchDecisionStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        // The prompter, the remote decision applier and the remote decision feed all receive the
        // one IBatchDecisionStore singleton. Decisions written through any one of them are
        // therefore visible to the other two.
        builder.Services.AddSingleton<IBatchDecisionPrompter>(sp =>
            new DeferringBatchDecisionPrompter(sp.GetRequiredService<IBatchDecisionStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton<IClock, SystemClock>();
        // CreateSharedHttpClient is called only once, because this singleton factory runs once, so
        // every AI provider call goes through that single client.
        builder.Services.AddSingleton(sp => new AIProviderRegistry(
            AIProviderRegistry.CreateSharedHttpClient(),
            sp.GetRequiredService<IClock>(),
            logger: sp.GetRequiredService<IAppLogger>()));

        // Templates.
        builder.Services.AddSingleton<IDocumentTextExtractor, DocumentTextExtractor>();
        builder.Services.AddSingleton<IModelDocumentReader, DocxModelReader>();
        builder.Services.AddSingleton(sp => new TemplateLearningService(sp.GetRequiredService<ITemplateLearningStore>()));
        builder.Services.AddSingleton(sp => new PersonalityLearningService(
            sp.GetRequiredService<IPersonalityLearningStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton(sp => new ContextMemoryService(
            sp.GetRequiredService<IContextMemoryStore>(), sp.GetRequiredService<IClock>()));
        // ContextMemoryService, DocumentReviewService and ComplianceVerificationService are all
        // built over the same IContextMemoryStore instance.
        builder.Services.AddSingleton(sp => new DocumentReviewService(
            sp.GetRequiredService<IContextMemoryStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton(sp => new ComplianceVerificationService(
            sp.GetRequiredService<IContextMemoryStore>(), sp.GetRequiredService<IClock>(), sp.GetRequiredService<IAppLogger>()));
        builder.Services.AddSingleton<IFillSchemaStore>(sp => new FillSchemaStore(sp.GetRequiredService<SqliteConnectionFactory>()));
        builder.Services.AddSingleton<ITemplateFillEngine>(_ => new CompositeTemplateFillEngine(Array.Empty<ITemplateFillEngine>()));
        builder.Services.AddSingleton<IPdfTemplateConverter>(_ => new PdfDocxTemplateConverter());
        builder.Services.AddSingleton(sp => new ReportComposer(
            sp.GetRequiredService<IDocumentTextExtractor>(),
            sp.GetRequiredService<TemplateLearningService>(),
            sp.GetRequiredService<PersonalityLearningService>(),
            sp.GetRequiredService<ContextMemoryService>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IAppLogger>(),
            model: sp.GetRequiredService<IModelDocumentReader>(),
            review: null,
            compliance: sp.GetRequiredService<ComplianceVerificationService>(),
            fillSchemas: sp.GetRequiredService<IFillSchemaStore>(),
            fillEngine: sp.GetRequiredService<ITemplateFillEngine>(),
            pdfTemplateConverter: sp.GetRequiredService<IPdfTemplateConverter>()));
        // The DOCX writer is the runner's primary IReportWriter. The PDF and XLSX writers are
        // registered only as concrete types so they can be passed separately in the runner's
        // writers list.
        builder.Services.AddSingleton<IReportWriter>(_ => new DocxReportWriter());
        builder.Services.AddSingleton(_ => new PdfReportWriter());
        builder.Services.AddSingleton(_ => new XlsxReportWriter());

        builder.Services.AddSingleton<IDocxToPdfConverter>(sp =>
        {
            // The license key is read from settings only when the converter is first resolved.
            // Because the converter is a singleton, a key saved later has no effect until the
            // process restarts.
            var key = SyncfusionLicense.Resolve(sp.GetRequiredService<SettingsStore>().Get("syncfusion_license_key"));
            return new SyncfusionDocxToPdfConverter(SyncfusionLicense.Register(key));
        });

        // Scheduling.
        builder.Services.AddSingleton<IJobTracker>(sp => new JobStoreJobTracker(sp.GetRequiredService<JobStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton<IReportContextProvider>(sp => new ScheduleReportContextProvider(
            sp.GetRequiredService<AIProviderConfigStore>(), sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<AIProviderRegistry>()));
        // Lock files are kept in a "locks" folder under the shared application data root.
        builder.Services.AddSingleton<IScheduleRunLock>(_ => new FileScheduleRunLock(Path.Combine(SharedAppData.Root, "locks")));
        // This one runner instance, along with its run lock, is used by both SchedulerEngine and
        // the remote ScheduleTriggerAdapter. Scheduled runs and remotely triggered runs therefore
        // go through the same lock.
        builder.Services.AddSingleton<IReportJobRunner>(sp => new ReportPipelineRunner(
            sp.GetRequiredService<ReportComposer>(), sp.GetRequiredService<IReportContextProvider>(),
            sp.GetRequiredService<IReportWriter>(), sp.GetRequiredService<IJobTracker>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ReportPipelineRunner>>(),
            writers: [sp.GetRequiredService<PdfReportWriter>(), sp.GetRequiredService<XlsxReportWriter>()],
            logger: sp.GetRequiredService<IAppLogger>(),
            pdfConverter: sp.GetRequiredService<IDocxToPdfConverter>(),
            runLock: sp.GetRequiredService<IScheduleRunLock>(),
            extractor: sp.GetRequiredService<IDocumentTextExtractor>(),
            prompter: sp.GetRequiredService<IBatchDecisionPrompter>()));
        builder.Services.AddSingleton(sp => new AgentMaintenanceRunner(
            sp.GetRequiredService<ScheduleStore>(), sp.GetRequiredService<AIProviderConfigStore>(),
            sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<AIProviderRegistry>(),
            sp.GetRequiredService<PersonalityLearningService>(), sp.GetRequiredService<ContextMemoryService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AgentMaintenanceRunner>>()));
        // The concurrency limit is computed once, before the host is built, from a freshly
        // constructed ParallelismSettings. It is then captured by the SchedulerEngine factory, so
        // stored settings are not consulted here.
        int maxConcurrent = ParallelismResolver.Resolve(new BribeTo.Domain.Entities.ParallelismSettings());
        builder.Services.AddSingleton(sp => new SchedulerEngine(sp.GetRequiredService<IReportJobRunner>(), maxConcurrent));
        builder.Services.AddHostedService<Worker>();

        builder.Services.AddHostedService<DraftsFolderWatcher>();

        // Remote access.
        builder.Services.AddSingleton<IKeyValueStore>(sp => new SettingsKeyValueStore(sp.GetRequiredService<SettingsStore>()));
        // Remote server state and device keys are both persisted through the key-value adapter
        // over SettingsStore. They therefore sit alongside the other settings in the same
        // database.
        builder.Services.AddSingleton<IRemoteServerStateStore>(sp => new KeyValueRemoteServerStateStore(sp.GetRequiredService<IKeyValueStore>()));
        builder.Services.AddSingleton<IRemoteDeviceKeyStore>(sp => new KeyValueRemoteDeviceKeyStore(sp.GetRequiredService<IKeyValueStore>()));
        builder.Services.AddSingleton<ServerIdentityProvider>();
        builder.Services.AddSingleton<IRemoteReadModel>(sp => new ScheduleReadModelAdapter(
            sp.GetRequiredService<ScheduleStore>(), sp.GetRequiredService<JobStore>(), sp.GetRequiredService<LogStore>()));
        // Uses the same ScheduleStore and IReportJobRunner as the scheduler, so a remote trigger
        // runs a stored schedule through the normal pipeline.
        builder.Services.AddSingleton<IRemoteTrigger>(sp => new ScheduleTriggerAdapter(
            sp.GetRequiredService<ScheduleStore>(), sp.GetRequiredService<IReportJobRunner>(), sp.GetRequiredService<IReportContextProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScheduleTriggerAdapter>>()));
        builder.Services.AddSingleton<IRemoteDecisionApplier>(sp => new BatchDecisionAnswerApplier(
            sp.GetRequiredService<IBatchDecisionStore>(), sp.GetRequiredService<IClock>()));
        builder.Services.AddSingleton(sp => new RemoteCommandExecutor(
            sp.GetRequiredService<IRemoteReadModel>(), sp.GetRequiredService<IRemoteTrigger>(),
            sp.GetRequiredService<IRemoteDecisionApplier>()));
        // The PBKDF2 hasher and the unlock-code verifier are constructed inline from literal
        // arguments. They exist only inside ConfigAccessService and cannot be resolved from the
        // container.
        builder.Services.AddSingleton(sp => new ConfigAccessService(
            sp.GetRequiredService<SettingsStore>(), new Pbkdf2PasswordHasher(210000),
            new UnlockCodeVerifier("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIczH64k/TFG1LqfzdDde+tq4U7nGUtAELk3Zu3fRUgdJtfAe/wy/l1KcUCXXJcBDyJU7+1hW6BR5eJ3S2BX/SA=="),
            sp.GetRequiredService<IClock>()));
        // Exposes ConfigAccessService to RemoteAccessWorker through the narrower
        // IConfigPasswordVerifier interface.
        builder.Services.AddSingleton<IConfigPasswordVerifier>(sp => new ConfigPasswordVerifierAdapter(sp.GetRequiredService<ConfigAccessService>()));
        // BRIBETO_RELAY_URL overrides the relay base address only when it is set to a non-empty
        // string; an empty value is treated as unset because of the Length > 0 pattern. The
        // five-minute pooled connection lifetime makes the handler open fresh connections
        // periodically, so DNS changes for the relay host are picked up. Each request is abandoned
        // after 30 seconds.
        builder.Services.AddSingleton(_ => new RelayClient(
            new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
            { BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIBETO_RELAY_URL") is { Length: > 0 } relay ? relay : "https://relay.example/api/v1/"), Timeout = TimeSpan.FromSeconds(30) }));
        builder.Services.AddSingleton<IRemoteDecisionFeed>(sp => new BatchDecisionFeed(
            sp.GetRequiredService<IBatchDecisionStore>(), sp.GetRequiredService<ScheduleStore>()));
        // RemoteAccessWorker is registered as a plain singleton; what runs in the background is
        // RemoteAccessHostedService, registered next.
        builder.Services.AddSingleton(sp => new RemoteAccessWorker(
            sp.GetRequiredService<RelayClient>(), sp.GetRequiredService<IRemoteServerStateStore>(),
            sp.GetRequiredService<IRemoteDeviceKeyStore>(), sp.GetRequiredService<ServerIdentityProvider>(),
            sp.GetRequiredService<RemoteCommandExecutor>(), sp.GetRequiredService<IConfigPasswordVerifier>(),
            sp.GetRequiredService<IRemoteDecisionFeed>(), sp.GetRequiredService<IKeyValueStore>()));
        builder.Services.AddHostedService<RemoteAccessHostedService>();

        // Run blocks until the host shuts down. There is no try/catch here, so an exception from
        // startup or from a failing singleton factory propagates out of Main instead of producing
        // an exit code.
        builder.Build().Run();
        return 0;
    }

    /// <summary>
    /// Takes the shared init lock for the whole method, so getting or creating the key and running
    /// migrations both happen while the lock is held. The using declaration releases the lock when
    /// the method returns or throws.
    /// </summary>
    internal static SqliteConnectionFactory CreateConnectionFactory() {
        using var initLock = SharedAppData.AcquireInitLock();
        var keyManager = new DatabaseKeyManager(new DpapiSecretProtector(), new FileDatabaseKeyStore());
        // The key comes from a file-backed key store whose contents are protected with DPAPI.
        byte[] key = keyManager.GetOrCreateKey();
        var connectionFactory = new SqliteConnectionFactory(SharedAppData.DatabasePath, key);
        // Migrations complete before the factory is returned, so no store is ever handed a
        // connection to an unmigrated schema. If migration throws, nothing is returned, and
        // resolving any dependent service fails.
        new Migrator(connectionFactory).Run();
        return connectionFactory;
    }
}

using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BribeTo.AI;
using BribeTo.Core.Backup;
using BribeTo.Domain;
using BribeTo.Domain.Decisions;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Persistence;
using BribeTo.Presentation;
using BribeTo.Presentation.Updates;
using BribeTo.Security.Passwords;
using BribeTo.Security.Unlock;

namespace BribeTo.Tests;

public sealed class PresentationTests
{
    /// <summary>The unlock key compiled into the program (the service's Program.cs).</summary>
    internal const string CompiledUnlockKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIczH64k/TFG1LqfzdDde+tq4U7nGUtAELk3Zu3fRUgdJtfAe/wy/l1KcUCXXJcBDyJU7+1hW6BR5eJ3S2BX/SA==";

    private static (SchedulesViewModel Vm, ScheduleStore Schedules) Schedules(TestDb db) =>
        (new SchedulesViewModel(new ScheduleStore(db.Factory), new TemplateLearningStore(db.Factory),
            new PersonalityLearningStore(db.Factory), new ContextMemoryStore(db.Factory), new AIProviderConfigStore(db.Factory)),
         new ScheduleStore(db.Factory));

    [Fact]
    public void Agents_screen_creates_edits_toggles_and_deletes()
    {
        using var db = new TestDb();
        new AIProviderConfigStore(db.Factory).Upsert(new AIProviderConfig { Type = AIProviderType.Gemini, Enabled = true });
        var (vm, store) = Schedules(db);

        vm.NewCommand.Execute(null);
        Assert.Equal([AIProviderType.Gemini], vm.ConfiguredProviders);
        vm.Editing!.Name = "Laudos";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Informe as pastas de Modelos, Rascunho e Entrega.", vm.ErrorMessage);
        vm.Editing.TemplatesPath = "/m";
        vm.Editing.DraftsPath = "/r";
        vm.Editing.DeliveryPath = "/e";
        vm.SelectedProvider = AIProviderType.Gemini;
        vm.SaveCommand.Execute(null);
        Assert.True(vm.Saved);
        var saved = Assert.Single(vm.Schedules);
        Assert.Equal([AIProviderType.Gemini], saved.Providers);

        vm.EditCommand.Execute(saved);
        vm.Editing!.Name = "Laudos técnicos";
        Assert.Equal("Laudos", store.Get(saved.Id)!.Name);
        vm.SaveCommand.Execute(null);
        Assert.Equal("Laudos técnicos", store.Get(saved.Id)!.Name);

        vm.ToggleActiveCommand.Execute(saved.Id);
        Assert.False(store.Get(saved.Id)!.Active);
        vm.DeleteCommand.Execute(saved.Id);
        Assert.Empty(vm.Schedules);
    }

    [Fact]
    public void Clearing_memory_forgets_catalog_notes_and_persona_of_that_agent_only()
    {
        using var db = new TestDb();
        var (vm, store) = Schedules(db);
        var schedule = new Schedule { Name = "A", Specialty = "advogado(a)", Providers = { AIProviderType.Claude } };
        store.Upsert(schedule);
        var now = DateTimeOffset.UnixEpoch;
        new TemplateLearningStore(db.Factory).Upsert(new TemplateLearning(schedule.Id, AIProviderType.Claude, "m", "fp", now, "{}"));
        new ContextMemoryStore(db.Factory).Upsert(new ContextMemory(schedule.Id, "notas", "v", now));
        new ContextMemoryStore(db.Factory).Upsert(new ContextMemory("outro", "notas", "v", now));
        new PersonalityLearningStore(db.Factory).Upsert(new PersonalityLearning("advogado(a)", AIProviderType.Claude, "b", "v", now));

        vm.ClearMemoryCommand.Execute(schedule.Id);

        Assert.Null(new TemplateLearningStore(db.Factory).Get(schedule.Id, AIProviderType.Claude, "m"));
        Assert.Null(new ContextMemoryStore(db.Factory).Get(schedule.Id));
        Assert.NotNull(new ContextMemoryStore(db.Factory).Get("outro"));
        Assert.Null(new PersonalityLearningStore(db.Factory).Get(AIProviderType.Claude, "advogado(a)"));
        Assert.NotNull(store.Get(schedule.Id));
    }

    [Fact]
    public async Task Providers_screen_saves_a_protected_key_and_loads_models_from_the_provider()
    {
        _ = StandInHost.Url;
        using var db = new TestDb();
        var store = new AIProviderConfigStore(db.Factory);
        var protector = new DpapiSecretProtector();
        var registry = new AIProviderRegistry(AIProviderRegistry.CreateSharedHttpClient(), new FixedClock(DateTimeOffset.UnixEpoch));
        var vm = new ProviderConfigViewModel(store, protector, registry) { SelectedType = AIProviderType.Claude, ApiKey = "invalid-key" };

        await vm.LoadModelsCommand.ExecuteAsync(null);
        Assert.Contains("Credencial recusada", vm.ErrorMessage);

        vm.ApiKey = "sk-ant-boa";
        await vm.LoadModelsCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        vm.SelectedModel = vm.Models[0].Id;
        var effort = vm.Parameters.Single(p => p.Key == "effort");
        effort.Value = "high";
        vm.Enabled = true;
        vm.SaveCommand.Execute(null);

        var config = store.Get(AIProviderType.Claude)!;
        Assert.Equal("sk-ant-boa", Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(config.ApiKeyProtected!))));
        Assert.Equal("high", config.Parameters["effort"]);
        Assert.Equal(vm.Models[0].Id, config.SelectedModel);

        var reopened = new ProviderConfigViewModel(store, protector, registry) { SelectedType = AIProviderType.Claude };
        Assert.True(reopened.HasStoredKey);
        await reopened.LoadModelsCommand.ExecuteAsync(null);
        Assert.Equal("high", reopened.Parameters.Single(p => p.Key == "effort").Value);
    }

    [Fact]
    public void Dashboard_statistics_and_registros_refresh_from_the_stores()
    {
        using var db = new TestDb();
        var jobs = new JobStore(db.Factory);
        var tracker = new JobStoreJobTracker(jobs, new FixedClock(DateTimeOffset.UtcNow));
        tracker.Begin("s1", "Laudo A");
        tracker.Complete(tracker.Begin("s1", "Laudo B"));
        var logs = new LogStore(db.Factory);
        logs.Insert(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Error, Provider = "Claude", Message = "Falhou a cota", TotalTokens = 10 });
        logs.Insert(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Info, Provider = "Claude", Message = "Laudo entregue", TotalTokens = 5 });

        var dashboard = new DashboardViewModel(jobs);
        Assert.Equal(1, dashboard.RunningCount);
        Assert.Equal(1, dashboard.CompletedCount);
        Assert.Single(dashboard.ActiveJobs);

        var registros = new RegistrosViewModel(logs);
        Assert.Equal(2, registros.Logs.Count);
        registros.SearchText = "entregue";
        registros.RefreshCommand.Execute(null);
        Assert.Single(registros.Logs);
        registros.ClearFiltersCommand.Execute(null);
        Assert.Equal(2, registros.Logs.Count);

        Assert.Equal(15.ToString("N0"), new StatisticsViewModel(new StatisticsService(db.Factory)).TotalConsumed);
    }

    [Fact]
    public void Backup_screen_creates_and_restores_and_refuses_a_wrong_password()
    {
        using var db = new TestDb();
        using var dir = new TempDir();
        var settings = new SettingsStore(db.Factory);
        new ScheduleStore(db.Factory).Upsert(new Schedule { Name = "Laudos" });
        var service = new BackupService(new ScheduleStore(db.Factory), new AIProviderConfigStore(db.Factory), settings,
            new TemplateLearningStore(db.Factory), new PersonalityLearningStore(db.Factory), new ContextMemoryStore(db.Factory), new DpapiSecretProtector());
        var vm = new BackupViewModel(service, settings) { BackupPath = dir.Combine("b.oeb"), Passphrase = "fraca" };
        vm.CreateCommand.Execute(null);
        Assert.Equal(BackupViewModel.PassphraseRequirements, vm.ErrorMessage);
        vm.Passphrase = "Segura123";
        vm.CreateCommand.Execute(null);
        Assert.Null(vm.ErrorMessage);

        using var other = new TestDb();
        var target = new BackupService(new ScheduleStore(other.Factory), new AIProviderConfigStore(other.Factory), new SettingsStore(other.Factory),
            new TemplateLearningStore(other.Factory), new PersonalityLearningStore(other.Factory), new ContextMemoryStore(other.Factory), new DpapiSecretProtector());
        var restore = new BackupViewModel(target, new SettingsStore(other.Factory));
        restore.RestoreFrom(dir.Combine("b.oeb"), "Errada123");
        Assert.Equal("Senha incorreta ou arquivo de backup corrompido.", restore.ErrorMessage);
        Assert.Empty(new ScheduleStore(other.Factory).GetAll());
        restore.RestoreFrom(dir.Combine("b.oeb"), "Segura123");
        Assert.Equal("Laudos", new ScheduleStore(other.Factory).GetAll().Single().Name);
    }

    [Fact]
    public void Config_access_accepts_custom_or_daily_password_and_refuses_foreign_unlock_codes()
    {
        using var db = new TestDb();
        var settings = new SettingsStore(db.Factory);
        var hasher = new Pbkdf2PasswordHasher(1000);
        var clock = new FixedClock(new DateTimeOffset(2026, 7, 28, 12, 0, 0, TimeSpan.Zero));
        var access = new ConfigAccessService(settings, hasher, new UnlockCodeVerifier(CompiledUnlockKey), clock);
        Assert.True(access.Verify(" 3817 "));
        Assert.False(access.Verify("  "));
        var foreign = UnlockKeyPair.Generate();
        Assert.False(access.Verify(new UnlockCodeGenerator(foreign.PrivateKeyBase64).Generate(clock.Today)));

        var settingsVm = new SettingsViewModel(settings, hasher) { NewPassword = " minha senha " };
        settingsVm.SaveCommand.Execute(null);
        Assert.True(access.Verify("minha senha"));
        Assert.False(access.Verify("3817"));
    }

    [Fact]
    public void Provider_alerts_classify_and_snooze()
    {
        using var db = new TestDb();
        var logs = new LogStore(db.Factory);
        var settings = new SettingsStore(db.Factory);
        var alerts = new ProviderAlertService(logs, new SettingsAlertSnoozeStore(settings));
        logs.Insert(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Error, Provider = "OpenAI", StatusCode = 429, Message = "falha", Detail = "insufficient_quota" });
        var alert = Assert.Single(alerts.PollNew());
        Assert.Equal(ProviderAlertCategory.Quota, alert.Category);
        Assert.Empty(alerts.PollNew());

        new SettingsAlertSnoozeStore(settings).Snooze(alert.Key, DateTimeOffset.UtcNow.AddHours(1));
        logs.Insert(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Error, Provider = "OpenAI", StatusCode = 429, Message = "falha", Detail = "insufficient_quota" });
        Assert.Empty(alerts.PollNew());
    }

    [Fact]
    public async Task Local_prompter_records_the_answer_or_defers_without_a_window()
    {
        using var db = new TestDb();
        var store = new BatchDecisionStore(db.Factory);
        var host = new BatchDecisionUiHost();
        var prompter = new LocalBatchDecisionPrompter(store, new FixedClock(DateTimeOffset.UnixEpoch), "PC-1", host.ShowOrDeferAsync);
        var question = new BatchQuestion("d1", "k1", null, "Laudos", "Como gerar?", "m", [new BatchOption("unico", "Um único documento")]);

        Assert.Null(await prompter.AskAsync(question, CancellationToken.None));
        Assert.Single(store.Pending());

        host.SetPresenter((_, _) => Task.FromResult<string?>("unico"));
        Assert.Equal("unico", await prompter.AskAsync(question, CancellationToken.None));
        Assert.Equal("PC-1", store.Get("d1")!.AnsweredBy);
    }

    private sealed class Skips : ISkippedVersionStore
    {
        public HashSet<string> Skipped { get; } = [];
        public bool IsSkipped(string version) => Skipped.Contains(version);
        public void Skip(string version) => Skipped.Add(version);
    }

    [Fact]
    public async Task Update_check_decides_by_version_and_refuses_an_unsigned_manifest()
    {
        var skips = new Skips();
        var checker = new UpdateChecker("1.2.0", skips);
        Assert.Equal(UpdateAvailability.Available, checker.Decide(new UpdateManifest("1.3.0", "https://x/setup.exe", null)).Availability);
        Assert.Same(UpdateDecision.NoUpdate, checker.Decide(new UpdateManifest("1.2.0", "https://x/setup.exe", null)));
        skips.Skip("1.3.0");
        Assert.Equal(UpdateAvailability.Skipped, checker.Decide(new UpdateManifest("1.3.0", "https://x/setup.exe", null)).Availability);

        var url = StandInHost.Url;
        var json = "{\"version\":\"9.0.0\",\"url\":\"https://x/setup.exe\",\"notes\":\"novo\"}"u8.ToArray();
        File.WriteAllBytes(Path.Combine(StandInHost.ManifestFolder, "version.json"), json);
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(StandInHost.ManifestFolder, "version.json.sig"),
            Convert.ToBase64String(rsa.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        Assert.Null(await new UpdateFetcher(new HttpClient(), url + "/version.json").FetchAsync());
    }
}

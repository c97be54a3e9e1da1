/*
 * Drives the desktop's remote access end to end against a relay. A Desktop bundle wires the
 * settings stores, command executor, password check and decision feed into one RemoteAccessWorker,
 * and each CycleAsync call is one pass of that worker. Phone objects talk to the same relay, so
 * every exchange runs in a fixed order: the phone sends, the desktop cycles, then the phone syncs.
 * Nothing reaches the phone until a cycle has run.
 */
using System.Net.Http;
using BribeTo.Domain.Decisions;
using BribeTo.Extraction;
using BribeTo.Persistence;
using BribeTo.Presentation;
using BribeTo.Remote.Contract;
using BribeTo.RemoteAccess;
using BribeTo.Security.Passwords;
using BribeTo.Security.Unlock;
using BribeTo.Service;

namespace BribeTo.Tests;

public sealed class RemoteAccessTests
{
    /// <summary>The desktop side as the service's Program.cs joins it, over the pipeline harness, against the relay stand-in.</summary>
    private sealed class Desktop
    {
        public Desktop(PipelineHarness h, bool switchedOn = true)
        {
            // The trailing slash keeps the path when HttpClient resolves relative request URIs
            // against BaseAddress; without it, the last segment would be replaced.
            Relay = StandInHost.Url + "/api/v1/";
            var settings = SettingsStore = new SettingsStore(h.Db.Factory);
            Settings = new SettingsKeyValueStore(settings);
            // Without this key a cycle leaves no server state, which the first test checks by
            // passing switchedOn false.
            if (switchedOn) Settings.Set(RemoteAccessWorker.EnabledSettingKey, "true");
            // Server state and device keys live in the same key-value settings as the switch, so
            // everything the worker persists goes to the harness database.
            States = new KeyValueRemoteServerStateStore(Settings);
            Devices = new KeyValueRemoteDeviceKeyStore(Settings);
            // Phone commands reach the harness schedules, job runner and decision store through
            // these adapters, so a remote trigger runs the same pipeline as a local run.
            var executor = new RemoteCommandExecutor(new ScheduleReadModelAdapter(h.Schedules, h.Jobs, new LogStore(h.Db.Factory)),
                new ScheduleTriggerAdapter(h.Schedules, h.Runner, h.Contexts), new BatchDecisionAnswerApplier(h.Decisions, h.Clock));
            var access = new ConfigAccessService(settings, new Pbkdf2PasswordHasher(1000), new UnlockCodeVerifier(PresentationTests.CompiledUnlockKey), h.Clock);
            // The phone must present the default password for the clock's current date, which the
            // worker checks through the ConfigAccessService built above.
            Password = ConfigAccessService.DefaultPassword(h.Clock.Today);
            Worker = new RemoteAccessWorker(Client = new RelayClient(new HttpClient { BaseAddress = new Uri(Relay) }), States, Devices,
                new ServerIdentityProvider(), executor, new ConfigPasswordVerifierAdapter(access),
                new BatchDecisionFeed(h.Decisions, h.Schedules), Settings);
        }

        public string Relay { get; }
        public RelayClient Client { get; }
        public SettingsStore SettingsStore { get; }
        public SettingsKeyValueStore Settings { get; }
        public KeyValueRemoteServerStateStore States { get; }
        public KeyValueRemoteDeviceKeyStore Devices { get; }
        public RemoteAccessWorker Worker { get; }
        public string Password { get; }

        public Task CycleAsync() => Worker.CycleAsync(CancellationToken.None);
    }

    /// <summary>
    /// The first cycle registers and stores the pair code. The phone then pairs with that code and
    /// the correct password, and the second cycle accepts the device. Afterwards the phone is
    /// Active, and exactly one Result carrying a successful PairingResult waits for it.
    /// </summary>
    private static async Task<(Phone Phone, Desktop Desktop)> PairedAsync(PipelineHarness h)
    {
        var desktop = new Desktop(h);
        await desktop.CycleAsync();
        var phone = new Phone(desktop.Relay);
        Assert.Equal(PairSubmitOutcome.Accepted, await phone.PairAsync(desktop.States.Load()!, desktop.Password));
        await desktop.CycleAsync();
        Assert.Equal(DeviceStatus.Active, await phone.StatusAsync());
        var (kind, json) = Assert.Single(await phone.SyncAsync());
        Assert.Equal(DownKind.Result, kind);
        Assert.True(RemoteJson.Deserialize<PairingResult>(json).Success);
        return (phone, desktop);
    }

    /// <summary>
    /// The reply must be the only pending down message, so callers must already have drained
    /// earlier ones; Assert.Single fails if an event arrives alongside it.
    /// </summary>
    private static async Task<RemoteCommandResponse> AskAsync(Phone phone, Desktop desktop, RemoteCommand command)
    {
        await phone.SendAsync(command);
        await desktop.CycleAsync();
        var (_, json) = Assert.Single(await phone.SyncAsync());
        return RemoteJson.Deserialize<RemoteCommandResponse>(json);
    }

    [Fact]
    public async Task The_users_switch_starts_registration_shows_the_pair_code_and_a_wrong_password_revokes_the_phone()
    {
        using var h = new PipelineHarness();
        // Built switched off, so that the view model's Enabled setter, not the constructor, turns
        // remote access on.
        var desktop = new Desktop(h, switchedOn: false);
        await desktop.CycleAsync();
        Assert.Null(desktop.States.Load());
        var settings = new RemoteAccessViewModel(desktop.SettingsStore, desktop.States, desktop.Client, h.Clock);
        Assert.StartsWith("Acesso remoto desligado", settings.StatusMessage);

        settings.Enabled = true;
        await desktop.CycleAsync();
        settings.RefreshCommand.Execute(null);
        var state = desktop.States.Load()!;
        // The pair code is six decimal digits, and the same cycle records the heartbeat the view
        // model reads for its status.
        Assert.Matches("^[0-9]{6}$", state.PairCode!);
        Assert.NotNull(state.LastHeartbeatAt);
        Assert.Equal(state.PairCode, settings.PairCode);
        Assert.StartsWith("Ativo. Pareie o aplicativo de celular lendo o QR abaixo", settings.StatusMessage);
        // The QR text is the UTF-8 JSON of a QrPayload holding the relay URL, account id, pair
        // code and desktop public key.
        Assert.Equal(new QrPayload(desktop.Relay, state.Credentials.AccountId, state.PairCode!, state.DesktopPublicKeyBase64),
            RemoteJson.Deserialize<QrPayload>(System.Text.Encoding.UTF8.GetBytes(settings.QrText!)));
        // A minute passes with no cycle, so the heartbeat goes stale and the status switches to
        // the background-service message.
        h.Clock.UtcNow += TimeSpan.FromMinutes(1);
        settings.RefreshCommand.Execute(null);
        Assert.StartsWith("O serviço de segundo plano", settings.StatusMessage);

        var intruder = new Phone(desktop.Relay);
        Assert.Equal(PairSubmitOutcome.Accepted, await intruder.PairAsync(state, "senha errada"));
        // The relay accepts a submission with the right code; only the desktop judges the
        // password. On this cycle it revokes the device, stores no key and replaces the pair code,
        // so the old code is refused afterwards.
        await desktop.CycleAsync();
        Assert.Equal(DeviceStatus.Revoked, await intruder.StatusAsync());
        Assert.Empty(desktop.Devices.All());
        Assert.NotEqual(state.PairCode, desktop.States.Load()!.PairCode);
        Assert.Equal(PairSubmitOutcome.InvalidCode, await new Phone(desktop.Relay).PairAsync(state, desktop.Password));
    }

    [Fact]
    public async Task A_paired_phone_lists_and_starts_remote_agents_and_replays_are_refused()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent("Laudos remotos");
        agent.RemoteAccessAllowed = true;
        h.Schedules.Upsert(agent);
        h.Agent("Só local");
        var (phone, desktop) = await PairedAsync(h);

        var list = await AskAsync(phone, desktop, new RemoteCommand("c1", RemoteCommandType.ListSchedules));
        var schedules = RemoteJson.Deserialize<List<RemoteScheduleDto>>(System.Text.Encoding.UTF8.GetBytes(list.PayloadJson));
        Assert.Equal(["Laudos remotos"], schedules.Select(s => s.Name));

        h.Unit("remota", "Obra: Casa 5");
        // The same sealed payload is sent twice, yet only one answer comes back.
        var payload = await phone.SendAsync(new RemoteCommand("c2", RemoteCommandType.TriggerSchedule, agent.Id));
        await phone.ResendAsync("c2", payload);
        await desktop.CycleAsync();
        var answers = await phone.SyncAsync();
        var started = RemoteJson.Deserialize<RemoteCommandResponse>(Assert.Single(answers).Json);
        Assert.True(started.Ok);
        // Waits up to 400 × 50 ms, that is 20 seconds, for the triggered run to deliver its
        // document.
        for (var i = 0; i < 400 && !File.Exists(Path.Combine(h.Delivery, "remota.docx")); i++) await Task.Delay(50);
        Assert.True(File.Exists(Path.Combine(h.Delivery, "remota.docx")));

        // Revoked from the dashboard: the relay stops listing it and the desktop forgets its key.
        await desktop.Client.RevokeDeviceAsync(desktop.States.Load()!.Credentials, phone.DeviceId);
        Assert.Empty(await desktop.Client.ListDevicesAsync(desktop.States.Load()!.Credentials));
        await desktop.CycleAsync();
        Assert.Empty(desktop.Devices.All());
    }

    [Fact]
    public async Task A_deferred_decision_reaches_the_phone_and_its_answer_is_used_by_the_next_run()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent("Certificados");
        agent.RemoteAccessAllowed = true;
        h.Schedules.Upsert(agent);
        new DocxReportWriter().Write(Path.Combine(h.Templates, "certificado.docx"),
            "{\"blocks\":[{\"runs\":[{\"text\":\"Nome: Aluno 01\"}]}]}", []);
        h.Unit("turma", "Pedido ambíguo\nlista: Ana; Rui");
        var (phone, desktop) = await PairedAsync(h);

        await h.RunAsync(agent);
        // The first run leaves a pending decision; this cycle publishes it as the phone's only
        // down message, a DecisionRequested event.
        await desktop.CycleAsync();
        var (kind, json) = Assert.Single(await phone.SyncAsync());
        Assert.Equal(DownKind.Event, kind);
        var requested = RemoteDecisions.ParseRequested(RemoteJson.Deserialize<RemoteEvent>(json));

        // The answer names the option id. The cycle returns the command's Result before the
        // Answered event, the order asserted below.
        await phone.SendAsync(RemoteDecisions.AnswerCommand("c3", requested.DecisionId, "porPessoa"));
        await desktop.CycleAsync();
        var down = await phone.SyncAsync();
        Assert.Equal([DownKind.Result, DownKind.Event], down.Select(d => d.Kind));
        Assert.True(RemoteJson.Deserialize<RemoteCommandResponse>(down[0].Json).Ok);
        Assert.Equal("porPessoa", RemoteDecisions.ParseAnswered(RemoteJson.Deserialize<RemoteEvent>(down[1].Json)).AnswerOptionId);
        Assert.Equal(BatchDecisionStatus.Answered, h.Decisions.Get(requested.DecisionId)!.Status);

        await h.RunAsync(agent);
        Assert.Equal(2, Directory.GetFiles(h.Delivery).Length);
    }
}

// Stand-in for the remote-access relay server, kept in memory: the desktop side (Basic
// AccountId:Secret) registers, issues pair codes, lists its devices (revoked ones left out),
// approves and revokes them, polls the commands queued for it (each handed over once) and posts
// sealed results and events; the phone side pairs with a code, reads its pairing status and
// token, submits sealed commands (Bearer token, device Active) and syncs the results and events
// addressed to it after a sequence number.
// The relay only carries the sealed envelopes; it never opens them.
using System.Security.Cryptography;
using System.Text;
using BribeTo.Remote.Contract;

namespace BribeTo.StandIns;

internal static class Relay
{
    private sealed record Account(string Secret, string DesktopPublicKey);
    private sealed class Device(string accountId, string nickname, string name)
    {
        public string AccountId { get; } = accountId;
        public string Nickname { get; } = nickname;
        public string Name { get; } = name;
        public DeviceStatus Status { get; set; } = DeviceStatus.Pending;
        public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
        public string Token { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        public List<DownDto> Down { get; } = [];
    }

    private static readonly TimeSpan PairCodeLife = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, string prefix = "/api/v1")
    {
        var gate = new Lock();
        var accounts = new Dictionary<string, Account>();
        var codes = new Dictionary<string, (string AccountId, DateTimeOffset ExpiresAt)>();
        var devices = new Dictionary<string, Device>();
        var queues = new Dictionary<string, List<CommandDto>>();
        long seq = 0;

        string? Desktop(HttpContext ctx)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Basic ")) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2);
            return pair.Length == 2 && accounts.TryGetValue(pair[0], out var a) && a.Secret == pair[1] ? pair[0] : null;
        }
        (string Id, Device Device)? Phone(HttpContext ctx)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            var found = devices.FirstOrDefault(d => auth == "Bearer " + d.Value.Token);
            if (found.Value is null) return null;
            found.Value.LastSeen = DateTimeOffset.UtcNow;
            return (found.Key, found.Value);
        }
        IResult Json<T>(T value) => Results.Json(value, RemoteJson.Options);
        async Task<T> Body<T>(HttpContext ctx)
        {
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            return RemoteJson.Deserialize<T>(ms.ToArray());
        }
        void Queue(string accountId, CommandDto command)
        {
            if (!queues.TryGetValue(accountId, out var queue)) queues[accountId] = queue = [];
            queue.Add(command);
        }

        var api = app.MapGroup(prefix);
        api.MapPost("register", async (HttpContext ctx) =>
        {
            var request = await Body<RegisterRequest>(ctx);
            lock (gate)
            {
                if (accounts.TryGetValue(request.AccountId, out var existing) && existing.Secret != request.Secret) return Results.Conflict();
                accounts[request.AccountId] = new Account(request.Secret, request.DesktopPublicKeyBase64);
            }
            return Json(new RegisterResponse(request.AccountId, request.Secret));
        });
        api.MapPost("pair-code", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                var now = DateTimeOffset.UtcNow;
                foreach (var stale in codes.Where(c => c.Value.ExpiresAt <= now).Select(c => c.Key).ToList()) codes.Remove(stale);
                string code;
                do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"); while (codes.ContainsKey(code));
                codes[code] = (account, now + PairCodeLife);
                return Json(new PairCodeResponse(code, now + PairCodeLife, accounts[account].DesktopPublicKey));
            }
        });
        api.MapGet("devices", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                return Json(devices.Where(d => d.Value.AccountId == account && d.Value.Status != DeviceStatus.Revoked)
                    .Select(d => new DeviceDto(d.Key, d.Value.Nickname, d.Value.Name, d.Value.Status, d.Value.LastSeen)).ToList());
            }
        });
        api.MapPost("devices/{id}/{action}", (HttpContext ctx, string id, string action) =>
        {
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                if (!devices.TryGetValue(id, out var device) || device.AccountId != account) return Results.NotFound();
                if (action is not ("approve" or "revoke")) return Results.NotFound();
                device.Status = action == "approve" ? DeviceStatus.Active : DeviceStatus.Revoked;
                return Results.NoContent();
            }
        });
        api.MapGet("poll", (HttpContext ctx) =>
        {
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                var commands = queues.Remove(account, out var queue) ? queue : [];
                return Json(new PollResponse(commands));
            }
        });
        api.MapPost("results", async (HttpContext ctx) =>
        {
            var result = await Body<PostResultRequest>(ctx);
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                if (!devices.TryGetValue(result.ToDeviceId, out var device) || device.AccountId != account) return Results.NotFound();
                device.Down.Add(new DownDto(++seq, DownKind.Result, result.PayloadBase64));
                return Results.NoContent();
            }
        });
        api.MapPost("events", async (HttpContext ctx, string deviceId) =>
        {
            var events = await Body<PostEventsRequest>(ctx);
            lock (gate)
            {
                if (Desktop(ctx) is not { } account) return Results.Unauthorized();
                if (!devices.TryGetValue(deviceId, out var device) || device.AccountId != account) return Results.NotFound();
                var seqs = new List<long>();
                foreach (var payload in events.EventPayloadsBase64)
                {
                    device.Down.Add(new DownDto(++seq, DownKind.Event, payload));
                    seqs.Add(seq);
                }
                return Json(new PostEventsResponse(seqs));
            }
        });

        api.MapPost("pair", async (HttpContext ctx) =>
        {
            var request = await Body<PairSubmitRequest>(ctx);
            lock (gate)
            {
                if (!codes.Remove(request.PairCode, out var code)) return Json(new PairSubmitResponse(PairSubmitOutcome.InvalidCode));
                if (code.ExpiresAt <= DateTimeOffset.UtcNow) return Json(new PairSubmitResponse(PairSubmitOutcome.Expired));
                devices[request.DeviceId] = new Device(code.AccountId, request.Nickname, request.DeviceName);
                var envelope = RemoteJson.Serialize(new PairingEnvelope(request.PhonePublicKeyBase64, request.SealedRequestBase64));
                Queue(code.AccountId, new CommandDto(Guid.NewGuid().ToString("N"), CommandKind.Pair, request.DeviceId,
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope))));
                return Json(new PairSubmitResponse(PairSubmitOutcome.Accepted));
            }
        });
        api.MapGet("pair/{deviceId}", (string deviceId) =>
        {
            lock (gate)
            {
                if (!devices.TryGetValue(deviceId, out var device)) return Results.NotFound();
                device.LastSeen = DateTimeOffset.UtcNow;
                return Json(new PairStatusResponse(device.Status, device.Status == DeviceStatus.Active ? device.Token : ""));
            }
        });
        api.MapPost("commands", async (HttpContext ctx) =>
        {
            var command = await Body<SubmitCommandRequest>(ctx);
            lock (gate)
            {
                if (Phone(ctx) is not { } phone) return Results.Unauthorized();
                if (phone.Device.Status != DeviceStatus.Active) return Results.StatusCode(403);
                Queue(phone.Device.AccountId, new CommandDto(command.CommandId, CommandKind.Command, phone.Id, command.PayloadBase64));
                return Results.NoContent();
            }
        });
        api.MapGet("sync", (HttpContext ctx, long? after) =>
        {
            lock (gate)
            {
                if (Phone(ctx) is not { } phone) return Results.Unauthorized();
                return Json(new SyncResponse(phone.Device.Down.Where(d => d.Seq > (after ?? 0)).ToList()));
            }
        });
    }
}

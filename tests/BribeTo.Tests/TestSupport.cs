using BribeTo.Domain.Abstractions;

namespace BribeTo.Tests;

internal sealed class FixedClock(DateTimeOffset now) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = now;
    public DateOnly Today => DateOnly.FromDateTime(UtcNow.LocalDateTime);
}

/// <summary>Pasta temporária apagada no fim do teste.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("bribeto-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The stand-in servers (stubs/StandIns) hosted once in the test process on 127.0.0.1, with
/// BRIBETO_AI_BASE_URL pointed at them as a user of the service would set it.
/// </summary>
internal static class StandInHost
{
    /// <summary>The folder the stand-in serves version.json and its signature from.</summary>
    public static string ManifestFolder { get; } = Directory.CreateTempSubdirectory("bribeto-manifest-").FullName;

    private static readonly Lazy<string> Started = new(() =>
    {
        var app = BribeTo.StandIns.StandInServer.Create(["--manifest", ManifestFolder]);
        app.Urls.Add("http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First();
        Environment.SetEnvironmentVariable("BRIBETO_AI_BASE_URL", url);
        return url;
    });

    public static string Url => Started.Value;
}

internal sealed class ListLogger : BribeTo.Domain.Abstractions.IAppLogger
{
    public List<BribeTo.Domain.Logging.LogEntry> Entries { get; } = [];
    public void Log(BribeTo.Domain.Logging.LogEntry entry) { lock (Entries) Entries.Add(entry); }
}

/// <summary>An encrypted database made by the program's Migrator in a temporary folder.</summary>
internal sealed class TestDb : IDisposable
{
    private readonly TempDir _dir = new();
    public byte[] Key { get; } = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    public string Path => _dir.Combine("bribeto.db");
    public BribeTo.Persistence.SqliteConnectionFactory Factory { get; }

    public TestDb()
    {
        Factory = new BribeTo.Persistence.SqliteConnectionFactory(Path, Key);
        new BribeTo.Persistence.Migrator(Factory).Run();
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }
}

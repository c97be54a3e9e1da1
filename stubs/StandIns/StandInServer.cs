// Stand-in (not the real service): builds the web app that answers as the AI providers, the relay
// and the update manifest server would, for the program's own code to run against on this machine.
namespace BribeTo.StandIns;

public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        AiApis.Map(app);
        Relay.Map(app);
        // The update manifest: version.json and its detached signature, from the --manifest folder.
        if (app.Configuration["manifest"] is { Length: > 0 } manifest)
        {
            foreach (var file in new[] { "version.json", "version.json.sig" })
                app.MapGet("/" + file, () => File.Exists(Path.Combine(manifest, file))
                    ? Results.File(Path.GetFullPath(Path.Combine(manifest, file)), "application/octet-stream")
                    : Results.NotFound());
        }
        return app;
    }
}

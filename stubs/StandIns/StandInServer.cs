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
        return app;
    }
}

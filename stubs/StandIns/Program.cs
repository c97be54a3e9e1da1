// Stand-in servers for this machine, which reaches no outside host: the three AI provider APIs
// (Claude, OpenAI, Gemini), the remote-access relay and the update manifest. Started with
//   dotnet run --project stubs/StandIns --urls http://127.0.0.1:5080 [-- --manifest <folder>]
// Answers are computed from each request (see Answers.cs); nothing here is a canned document.
BribeTo.StandIns.StandInServer.Create(args).Run();

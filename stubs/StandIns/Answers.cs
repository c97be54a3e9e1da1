// Stand-in for the language model behind the provider APIs: computes each answer from the request
// (system prompt, user content, image names), never from a stored document.
namespace BribeTo.StandIns;

internal sealed record Ask(string System, string User, IReadOnlyList<string> Images, int MaxTokens, bool WebSearch);

internal static class Answers
{
    public const string ImageLabel = "Imagem: ";

    /// <summary>The answer, cut at the token limit (one word, one token), with the usage counts.</summary>
    public static (string Text, bool Truncated, int InputTokens, int OutputTokens) Reply(Ask ask)
    {
        var text = Compose(ask);
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var truncated = words.Length > ask.MaxTokens;
        if (truncated) text = string.Join(' ', words.Take(ask.MaxTokens));
        var input = Count(ask.System) + Count(ask.User);
        return (text, truncated, input, Math.Min(words.Length, ask.MaxTokens));
    }

    private static int Count(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static string Compose(Ask ask)
    {
        var asked = FirstLine(ask.System);
        var lines = Lines(ask.User).Take(20);
        return $"Resposta a: {asked}\n" + string.Join("\n", lines);
    }

    internal static string FirstLine(string text) =>
        Lines(text).FirstOrDefault(l => !l.StartsWith('<')) ?? "";

    internal static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
}

// Stand-in for the language model behind the provider APIs: computes each answer from the request
// (system prompt, user content, image names) by the rules below, never from a stored document.
//   catalog      → a list of the template files it was given;
//   induction    → fields for the outline lines whose text holds a digit (anchor and find copied
//                  from the outline; the name is the label before ":"), slots for the drawings;
//   payload      → each field's value from a "name: value" line of the inputs, else a blank; photos
//                  to slots in order; with the mail-merge layer, people from a "lista:" line; with
//                  the annotations layer (semantic review), one annotation per blank field,
//                  anchored at that field;
//   review       → "VEREDITO: REPROVADO" while the reviewed text holds the blank marker, else approved;
//   batch plan   → "porPessoa" with the people of a "lista:" line, else "unico"; ambiguous when the
//                  inputs say "ambíguo";
//   free writing → a document model (JSON) made of the data block's lines;
//   compliance revalidation → each earlier finding whose line says it was revoked or altered
//                  ("revogad", "alterad") reported as a change, else "SEM MUDANÇAS";
//   anything else → the question asked and the first lines of the user content.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BribeTo.StandIns;

internal sealed record Ask(string System, string User, IReadOnlyList<string> Images, int MaxTokens, bool WebSearch);

internal static partial class Answers
{
    public const string ImageLabel = "Imagem: ";
    private const string Blank = "____________";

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
        var s = ask.System;
        if (s.Contains("# Catálogo dos modelos")) return Catalog(ask.User);
        if (s.Contains("revisor(a) de qualidade")) return ask.User.Contains(Blank)
            ? $"VEREDITO: REPROVADO\n- Há campos com o marcador {Blank} sem dado."
            : "VEREDITO: APROVADO";
        if (s.Contains("PLANEJADOR de lote")) return Plan(ask.User);
        if (s.Contains("Você REVALIDA")) return Revalidate(ask.User);
        if (s.Contains("# Indução de template")) return Induce(Section(ask.User, "# ESBOÇO"));
        if (s.Contains("# Regras-base do preenchimento"))
            return Payload(ask, s.Contains("# Mala-direta"), s.Contains("# Revisão semântica"));
        if (s.Contains("# Formato da resposta")) return Write(ask);
        var lines = Lines(ask.User).Take(20);
        return $"Resposta a: {FirstLine(s)}\n" + string.Join("\n", lines);
    }

    private static string Catalog(string user) =>
        "Catálogo:\n" + string.Join("\n", Lines(user).Where(l => l.StartsWith("## ")).Select(l => $"- {l[3..]}: modelo de documento"));

    private static string Induce(string outline)
    {
        var fields = new JsonArray();
        var slots = new JsonArray();
        var names = new HashSet<string>();
        void AddField(string anchor, string text)
        {
            if (!text.Any(char.IsDigit)) return;
            var colon = text.IndexOf(": ", StringComparison.Ordinal);
            var name = colon > 0 ? Key(text[..colon]) : "campo_" + anchor;
            var find = colon > 0 ? text[(colon + 2)..] : text;
            for (var n = 2; !names.Add(name); n++) name = $"{Key(text[..Math.Max(colon, 0)])}_{n}";
            fields.Add(new JsonObject { ["anchor"] = anchor, ["name"] = name, ["find"] = find });
        }
        foreach (var line in Lines(outline))
        {
            if (TextLine().Match(line) is { Success: true } t) AddField(t.Groups[1].Value, t.Groups[2].Value);
            else if (ImageLine().Match(line) is { Success: true } i)
                slots.Add(new JsonObject { ["anchor"] = i.Groups[1].Value, ["name"] = $"vaga-{slots.Count + 1}" });
            else if (SheetRow().Match(line) is { Success: true } r)
                foreach (Match c in SheetCell().Matches(line)) AddField($"s{r.Groups[1].Value}!{c.Groups[1].Value}", c.Groups[2].Value);
        }
        return new JsonObject { ["fields"] = fields, ["groups"] = new JsonArray(), ["slots"] = slots, ["confidence"] = 0.9 }.ToJsonString();
    }

    private static string Payload(Ask ask, bool mailMerge, bool annotations)
    {
        var schema = JsonNode.Parse(Section(ask.User, "# ESQUEMA"))!;
        var data = DataLines(ask.User).ToList();
        var values = Pairs(data);
        var fields = new JsonObject();
        var blanks = new JsonArray();
        var notes = new JsonArray();
        foreach (var field in schema["fields"]!.AsArray())
        {
            var name = field!["name"]!.ToString();
            if (values.TryGetValue(Key(name), out var value)) fields[name] = value;
            else
            {
                blanks.Add(name);
                if (annotations)
                    notes.Add(new JsonObject
                    {
                        ["anchor"] = field["anchor"]!.ToString(), ["kind"] = "change",
                        ["text"] = $"Sugestão (change): informar {name} — Motivo: o dado não veio nos insumos.", ["original"] = "(ausente)",
                    });
            }
        }
        var photos = new JsonObject();
        var images = ask.Images.Where(IsPhoto).ToList();
        foreach (var (slot, image) in schema["slots"]!.AsArray().Zip(images)) photos[slot!["name"]!.ToString()] = image;
        var payload = new JsonObject { ["fields"] = fields, ["collections"] = new JsonObject(), ["photos"] = photos, ["blanks"] = blanks, ["confidence"] = 0.9 };
        if (annotations) payload["annotations"] = notes;
        if (mailMerge)
        {
            payload["people"] = new JsonArray(People(data).Select(p => (JsonNode)new JsonObject
            {
                ["filename"] = p, ["fields"] = new JsonObject { ["nome"] = p },
            }).ToArray());
        }
        return payload.ToJsonString();
    }

    /// <summary>The earlier findings whose line says revoked or altered, as the changes; none: "SEM MUDANÇAS".</summary>
    private static string Revalidate(string user)
    {
        var previous = user.IndexOf("Verificação anterior", StringComparison.Ordinal);
        var end = user.IndexOf("Desde aquela data", StringComparison.Ordinal);
        var changed = (previous < 0 || end < previous ? [] : Lines(user[previous..end]).Skip(1))
            .Where(l => l.Contains("revogad", StringComparison.OrdinalIgnoreCase) || l.Contains("alterad", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return changed.Count == 0 ? "SEM MUDANÇAS" : "Mudou desde a última verificação:\n" + string.Join("\n", changed.Select(l => "- " + l.TrimStart('-', ' ')));
    }

    private static string Plan(string user)
    {
        var people = People(Lines(user)).ToList();
        var plan = new JsonObject
        {
            ["modo"] = people.Count > 0 ? "porPessoa" : "unico",
            ["ambiguo"] = user.Contains("ambíguo", StringComparison.OrdinalIgnoreCase),
            ["motivo"] = people.Count > 0 ? "a lista traz várias pessoas" : "não há lista de pessoas",
            ["campos"] = new JsonArray("nome"),
            ["padraoNomeArquivo"] = people.Count > 0 ? "Documento — {{nome}}" : "",
            ["pessoas"] = new JsonArray(people.Select(p => (JsonNode)new JsonObject { ["nome"] = p }).ToArray()),
        };
        return plan.ToJsonString();
    }

    private static string Write(Ask ask)
    {
        var blocks = new JsonArray();
        foreach (var line in DataLines(ask.User).Where(l => !l.StartsWith("## ")))
            blocks.Add(new JsonObject { ["type"] = "paragraph", ["runs"] = new JsonArray(new JsonObject { ["text"] = line }) });
        foreach (var image in ask.Images.Where(IsPhoto))
            blocks.Add(new JsonObject { ["type"] = "image", ["image"] = image });
        return new JsonObject { ["blocks"] = blocks }.ToJsonString();
    }

    // ------------------------------------------------------------------ reading the request

    private static IEnumerable<string> People(IEnumerable<string> lines) => lines
        .Where(l => l.StartsWith("lista:", StringComparison.OrdinalIgnoreCase))
        .SelectMany(l => l[6..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static Dictionary<string, string> Pairs(IEnumerable<string> lines)
    {
        var pairs = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && colon < line.Length - 1) pairs.TryAdd(Key(line[..colon]), line[(colon + 1)..].Trim());
        }
        return pairs;
    }

    private static string Key(string label) => label.Trim().ToLowerInvariant();

    private static bool IsPhoto(string name) =>
        name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The lines between ⟦DADOS_INICIO⟧ and ⟦DADOS_FIM⟧.</summary>
    private static IEnumerable<string> DataLines(string user)
    {
        var start = user.IndexOf("⟦DADOS_INICIO⟧", StringComparison.Ordinal);
        var end = user.IndexOf("⟦DADOS_FIM⟧", StringComparison.Ordinal);
        return start < 0 || end < start ? Lines(user) : Lines(user[(start + "⟦DADOS_INICIO⟧".Length)..end]);
    }

    /// <summary>The text under a "# TITLE" heading, up to the next top-level heading.</summary>
    private static string Section(string user, string heading)
    {
        var start = user.IndexOf(heading + "\n", StringComparison.Ordinal);
        if (start < 0) return "";
        start += heading.Length + 1;
        var end = user.IndexOf("\n# ", start, StringComparison.Ordinal);
        return (end < 0 ? user[start..] : user[start..end]).Trim();
    }

    internal static string FirstLine(string text) =>
        Lines(text).FirstOrDefault(l => !l.StartsWith('<')) ?? "";

    internal static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    [GeneratedRegex("^(\\S+) \\[(?:p|texto)\\](?: \\{[^}]*\\})? \"(.*)\"$")]
    private static partial Regex TextLine();

    [GeneratedRegex("^(\\S+) \\[imagem")]
    private static partial Regex ImageLine();

    [GeneratedRegex("^s(\\d+)!r\\d+: ")]
    private static partial Regex SheetRow();

    [GeneratedRegex("([A-Z]{1,3}\\d+)=\"([^\"]*)\"")]
    private static partial Regex SheetCell();
}

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BribeTo.Domain.Documents;

/// <summary>Trecho de texto com a formatação de caractere.</summary>
public sealed record DocRun(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    string? Color = null,
    string? Font = null,
    double? SizePt = null,
    string? Highlight = null);

/// <summary>Bloco do documento: paragraph, heading, table, list ou image.</summary>
public sealed record DocBlock
{
    public string? Type { get; init; }
    public int? Level { get; init; }
    public string? Align { get; init; }
    public int? Indent { get; init; }
    public double? IndentLeftPt { get; init; }
    public double? HangingPt { get; init; }
    public IReadOnlyList<DocRun>? Runs { get; init; }
    public IReadOnlyList<IReadOnlyList<string>>? Rows { get; init; }
    public IReadOnlyList<IReadOnlyList<DocRun>>? Items { get; init; }
    public bool? Ordered { get; init; }
    public string? Image { get; init; }
}

/// <summary>Padrões de página e de texto do modelo.</summary>
public sealed record DocDefaults
{
    public string? Font { get; init; }
    public double? SizePt { get; init; }
    public double? SpaceAfterPt { get; init; }
    public double? LineSpacing { get; init; }
    public string? PageSize { get; init; }
    public double? MarginTopCm { get; init; }
    public double? MarginRightCm { get; init; }
    public double? MarginBottomCm { get; init; }
    public double? MarginLeftCm { get; init; }
}

/// <summary>
/// Documento como objeto: o formato em que a IA escreve (JSON) e em que o modelo é lido.
/// </summary>
public sealed record DocumentModel(IReadOnlyList<DocBlock> Blocks)
{
    public DocDefaults? Defaults { get; init; }

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Lê o JSON (array de blocos ou objeto com blocks/defaults); null quando não é JSON válido.</summary>
    public static DocumentModel? TryParse(string content)
    {
        var json = Unfence(content ?? "");
        if (!json.StartsWith('{') && !json.StartsWith('[')) return null;
        try
        {
            if (json.StartsWith('['))
            {
                var blocks = JsonSerializer.Deserialize<List<DocBlock>>(json, JsonOptions);
                return blocks is null ? null : new DocumentModel(blocks);
            }
            var model = JsonSerializer.Deserialize<DocumentModel>(json, JsonOptions);
            return model?.Blocks is null ? null : model;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool LooksLikeJson(string content)
    {
        var json = Unfence(content ?? "");
        return json.StartsWith('{') || json.StartsWith('[');
    }

    /// <summary>O texto humano (os valores "text") de um JSON que não pôde ser lido.</summary>
    public static string SalvageText(string content)
    {
        var texts = Regex.Matches(content, "\"text\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"")
            .Select(m =>
            {
                try { return JsonSerializer.Deserialize<string>("\"" + m.Groups[1].Value + "\"") ?? ""; }
                catch (JsonException) { return m.Groups[1].Value; }
            });
        return string.Join("\n", texts);
    }

    private static string Unfence(string content)
    {
        var text = content.Trim();
        if (!text.StartsWith("```")) return text;
        var start = text.IndexOf('\n');
        var end = text.LastIndexOf("```", StringComparison.Ordinal);
        return start < 0 || end <= start ? text.Trim('`').Trim() : text[(start + 1)..end].Trim();
    }
}

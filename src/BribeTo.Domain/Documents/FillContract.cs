/*
 * Immutable records for template filling: FillSchema describes the fields, repeated groups and
 * slots found in a template, and FillPayload holds the values, collections, photos, blanks,
 * annotations and per-person entries the AI returns. Defaults are empty strings and empty
 * collections rather than null, so readers can iterate without null checks.
 */
namespace BribeTo.Domain.Documents;

/// <summary>Esquema de preenchimento de um template, induzido pela IA a partir do esboço.</summary>
public sealed record FillSchema
{
    public IReadOnlyList<FillField> Fields { get; init; } = [];
    public IReadOnlyList<FillGroup> Groups { get; init; } = [];
    public IReadOnlyList<FillSlot> Slots { get; init; } = [];
    /// <summary>
    /// Defaults to 0. No range is enforced here.
    /// </summary>
    public double Confidence { get; init; }
}

public sealed record FillField
{
    public string Anchor { get; init; } = "";
    public string Name { get; init; } = "";
    public string Find { get; init; } = "";
    public string? Hint { get; init; }
}

/// <summary>Trecho repetido do template (linhas, blocos ou slides) preenchido por uma coleção.</summary>
public sealed record FillGroup
{
    public string AnchorStart { get; init; } = "";
    public string AnchorEnd { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when not set. No validation happens here.
    /// </summary>
    public int UnitSize { get; init; } = 1;
    public string Collection { get; init; } = "";
    public IReadOnlyList<FillGroupField> Fields { get; init; } = [];
    public IReadOnlyList<string> SharedTexts { get; init; } = [];
    /// <summary>
    /// Defaults to 0, meaning no photo slots.
    /// </summary>
    public int PhotoSlots { get; init; }
    public string? Hint { get; init; }
}

public sealed record FillGroupField
{
    public string Name { get; init; } = "";
    public string Find { get; init; } = "";
    public string? Hint { get; init; }
}

public sealed record FillSlot
{
    public string Anchor { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Hint { get; init; }
}

/// <summary>Os dados que a IA devolve para o esquema.</summary>
public sealed record FillPayload
{
    /// <summary>
    /// Each instance gets its own empty dictionary by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Maps a collection name to its items, each with its own values and photo list.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<FillItem>> Collections { get; init; } = new Dictionary<string, IReadOnlyList<FillItem>>();
    public IReadOnlyDictionary<string, string> Photos { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Blanks { get; init; } = [];
    public IReadOnlyList<FillAnnotation> Annotations { get; init; } = [];
    /// <summary>Mala-direta: uma entrada por pessoa, com os campos dela e o nome do arquivo.</summary>
    public IReadOnlyList<FillPerson> People { get; init; } = [];
    public double Confidence { get; init; }
}

/// <summary>
/// A positional record: both values are required when it is created.
/// </summary>
public sealed record FillPerson(string Filename, IReadOnlyDictionary<string, string> Fields);

public sealed record FillItem
{
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Photos { get; init; } = [];
}

public sealed record FillAnnotation
{
    public string Anchor { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// Null when the annotation carries no original text.
    /// </summary>
    public string? Original { get; init; }
}

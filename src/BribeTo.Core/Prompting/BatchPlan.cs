namespace BribeTo.Core.Prompting;

/// <summary>
/// O plano do lote: um documento por pessoa (<see cref="PerPerson"/>), um único documento, ou
/// ambíguo (<see cref="Ambiguous"/>: pergunta-se ao usuário, com o <see cref="Reason"/>).
/// </summary>
public sealed record BatchPlan(
    bool PerPerson,
    bool Ambiguous,
    string? Reason,
    string FileNamePattern,
    IReadOnlyList<string> Fields,
    IReadOnlyList<IReadOnlyDictionary<string, string>> People)
{
    public static BatchPlan Single() => new(false, false, null, string.Empty, [], []);

    public static BatchPlan AmbiguousPlan(string reason) => new(false, true, reason, string.Empty, [], []);
}

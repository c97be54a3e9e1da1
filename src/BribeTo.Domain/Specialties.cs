namespace BribeTo.Domain;

/// <summary>
/// Catálogo de especialidades/profissões oferecido na interface de gestão e no
/// perfil do usuário. Fora da lista "começar vazio" (essas são do utilizador).
/// A especialidade é o segundo eixo, ao lado do provedor de IA: alimenta o
/// preâmbulo/ajuste do modelo, a estratégia de catálogo e os checks de conformidade.
/// </summary>
public static class Specialties
{
    /// <summary>
    /// Order here is the order shown to users; every entry is expected to have a seed in
    /// ProfessionComplianceSeeds.
    /// </summary>
    public static IReadOnlyList<string> Base { get; } = new[]
    {
        "contador(a)",
        "advogado(a)",
        "engenheiro(a) civil",
        "analista de sistemas",
        "arquiteto(a)",
        "técnico(a) de segurança do trabalho",
        "técnico(a) em eletrotécnica",
        "técnico(a) em eletrônica",
        "administrador(a) de empresa",
        "analista de infraestrutura",
        "analista financeiro",
        "consultor de vendas",
    };

    /// <summary>
    /// Case-insensitive, matching the seed lookup; "ANALISTA FINANCEIRO" counts as base.
    /// </summary>
    public static bool IsBase(string specialty)
        => Base.Contains(specialty, StringComparer.OrdinalIgnoreCase);
}

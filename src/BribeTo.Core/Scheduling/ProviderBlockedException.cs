namespace BribeTo.Core.Scheduling;

/// <summary>
/// Execução INCOMPLETA por BLOQUEIO TEMPORÁRIO DO PROVEDOR (cota/créditos
/// esgotados, credencial inválida, sobrecarga) — <b>não</b> é erro de negócio nem do
/// template; a execução será retomada automaticamente.
/// </summary>
public sealed class ProviderBlockedException : Exception
{
    /// <param name="scheduleName">Nome do agendamento afetado (mensagem).</param>
    public ProviderBlockedException(string scheduleName)
        : base($"Execução de '{scheduleName}' incompleta: provedor temporariamente bloqueado (cota/credencial/sobrecarga). Será retomada automaticamente.") { }
}

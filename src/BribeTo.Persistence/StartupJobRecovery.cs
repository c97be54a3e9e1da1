using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Persistence;

/// <summary>
/// Recupera jobs que ficaram presos em estado ativo após reinício do serviço (crash/queda sem desligamento
/// limpo) ou de violação de uso não tratada. Sem isso, o painel mostraria "Em execução"
/// para sempre um trabalho que morreu junto com o processo.
/// </summary>
public sealed class StartupJobRecovery
{
    /// <summary>Mensagem de motivo gravada no job marcado como falha por interrupção.</summary>
    public const string InterruptedReason = "Interrompido por reinício do serviço.";

    /// <summary>
    /// Margem padrão: só recupera jobs criados há mais de 2 min, evitando tocar em um job que o
    /// agendador acabou de criar e cuja execução (inclusive resolução do Z: e casamento de AI
    /// Targets) ainda não começou a progredir quando a recuperação é chamada na subida do serviço.
    /// </summary>
    public static readonly TimeSpan DefaultRecentGrace = TimeSpan.FromMinutes(2);

    private readonly JobStore _store;
    private readonly IClock _clock;

    public StartupJobRecovery(JobStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Marca todo job com status ativo (<see cref="JobStatus.Queued"/>/<see cref="JobStatus.Running"/>)
    /// como <see cref="JobStatus.Failed"/>, com <see cref="InterruptedReason"/> e <c>FinishedAt</c> agora.
    /// Jobs criados nos últimos <paramref name="recentGrace"/> são deixados intactos (ver
    /// <see cref="DefaultRecentGrace"/>). Chamar na inicialização do serviço, antes de qualquer pessoa
    /// consultar o painel. Retorna a quantidade de jobs recuperados.
    /// </summary>
    public int Recover(TimeSpan? recentGrace = null)
    {
        var now = _clock.UtcNow;
        // Example: with now at 10:00 and the default grace, only jobs created at or before 09:58
        // are recovered.
        var cutoff = now - (recentGrace ?? DefaultRecentGrace);
        // The list is materialized before the loop, so the Upsert calls do not change the set
        // being iterated, and Count gives the number that were updated.
        var unfinished = _store.GetUnfinished().Where(j => j.CreatedAt <= cutoff).ToList();
        foreach (var job in unfinished)
        {
            job.Status = JobStatus.Failed;
            job.FailureReason = InterruptedReason;
            // The clock is read again here, so FinishedAt may be slightly later than the now used
            // to compute the cutoff.
            job.FinishedAt = _clock.UtcNow;
            // Each job is saved on its own. If one Upsert throws, the jobs before it stay Failed,
            // and the rest are picked up on the next startup.
            _store.Upsert(job);
        }

        return unfinished.Count;
    }
}

/*
 * Declares four cancellable async reads whose results are serialized as successful payloads for
 * the list and stats commands.
 */
using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>Leitura dos dados do servidor para o celular.</summary>
public interface IRemoteReadModel
{
    /// <summary>
    /// Each list query returns a read-only list, while stats come back as a single DTO.
    /// </summary>
    Task<IReadOnlyList<RemoteScheduleDto>> ListSchedulesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<RemoteJobDto>> ListJobsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<RemoteLogDto>> ListLogsAsync(CancellationToken cancellationToken);
    Task<RemoteStatsDto> GetStatsAsync(CancellationToken cancellationToken);
}

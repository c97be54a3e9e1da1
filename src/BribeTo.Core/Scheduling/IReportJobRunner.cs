/*
 * Contract for running a schedule's report for one occurrence, with cancellation.
 */
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Scheduling;

public interface IReportJobRunner
{
    Task RunAsync(Schedule schedule, DateTimeOffset occurrence, CancellationToken cancellationToken);
}

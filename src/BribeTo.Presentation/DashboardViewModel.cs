/*
 * Shows job counts by status and a live list of unfinished jobs read from JobStore. Refresh runs
 * once in the constructor and again whenever the generated RefreshCommand fires. It reconciles
 * ActiveJobs in place rather than rebuilding it, so existing rows and their bindings stay while
 * their fields update.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly JobStore _store;

    public ObservableCollection<JobProgressRow> ActiveJobs { get; } = new();

    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private bool _hasActiveJobs;
    /// <summary>
    /// Starts true to match the empty list before the first Refresh; afterwards it is always set to
    /// the inverse of HasActiveJobs.
    /// </summary>
    [ObservableProperty] private bool _noActiveJobs = true;

    public DashboardViewModel(JobStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        RunningCount =
            _store.CountByStatus(BribeTo.Domain.JobStatus.Running);
        CompletedCount =
            _store.CountByStatus(BribeTo.Domain.JobStatus.Completed);
        FailedCount =
            _store.CountByStatus(BribeTo.Domain.JobStatus.Failed);

        var unfinished =
            _store.GetUnfinished();

        // Walking backwards keeps indexes valid while RemoveAt shifts the items after i.
        for (int i = ActiveJobs.Count - 1; i >= 0; i--)
        {
            // Each row is checked against the whole unfinished list, so the cost grows with rows
            // times jobs.
            bool stillActive =
                unfinished.Any(
                    j => j.Id == ActiveJobs[i].Id);

            if (!stillActive)
                ActiveJobs.RemoveAt(i);
        }

        foreach (var job in unfinished)
        {
            var row =
                ActiveJobs.FirstOrDefault(
                    r => r.Id == job.Id);

            // Jobs not yet shown are appended at the end, in the order GetUnfinished returns them,
            // below existing rows.
            if (row is null)
            {
                ActiveJobs.Add(
                    new JobProgressRow(job.Id)
                    {
                        Step =
                            job.CurrentStep,
                        StatusText =
                            job.Status.ToString(),
                        Percent =
                            job.ProgressPercent
                    });
            }
            else
            {
                // Updating the existing row's properties raises per-field change notifications
                // instead of replacing the row in the collection.
                row.Step =
                    job.CurrentStep;

                row.StatusText =
                    job.Status.ToString();

                row.Percent =
                    job.ProgressPercent;
            }
        }

        HasActiveJobs =
            ActiveJobs.Count > 0;

        NoActiveJobs =
            !HasActiveJobs;
    }
}

public sealed partial class JobProgressRow : ObservableObject
{
    [ObservableProperty]
    private string _step;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private int _percent;

    public JobProgressRow(string id)
    {
        Id = id;
        _step = string.Empty;
        _statusText = string.Empty;
    }

    public string Id { get; }
}

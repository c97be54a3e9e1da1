namespace BribeTo.Domain.Entities;

/// <summary>
/// Decides whether a run stops at a review checkpoint before final delivery.
/// </summary>
public enum ScheduleWorkMode
{
    /// <summary>Gera o relatório e entrega sem revisão humana.</summary>
    DataUpdate,

    /// <summary>Gera o relatório e mantém um checkpoint para revisão antes da entrega final.</summary>
    DataUpdateWithReview,
}

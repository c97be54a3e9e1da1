using BribeTo.AI;
using BribeTo.Domain.Entities;

namespace BribeTo.Pipeline;

/// <summary>Tudo o que uma execução de agente precisa: pastas, provedor, modelo, chave e opções.</summary>
public sealed record ReportContext(
    string ScheduleId,
    string Specialty,
    string TemplatesPath,
    string DraftsPath,
    string DeliveryPath,
    IAIProvider Provider,
    string Model,
    string ApiKey,
    bool AgentLearningEnabled,
    int AgentLearningIntervalDays,
    IReadOnlyDictionary<string, string> Parameters,
    bool SelfReviewEnabled,
    ScheduleWorkMode WorkMode);

public interface IReportContextProvider
{
    /// <summary>Null quando falta pasta ou provedor utilizável.</summary>
    ReportContext? Resolve(Schedule schedule);
}

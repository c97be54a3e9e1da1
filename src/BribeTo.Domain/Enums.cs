/*
 * Shared enumerations naming AI providers, job lifecycle states, parallelism choice and schedule
 * repetition periods.
 */
namespace BribeTo.Domain;

public enum AIProviderType
{
    Claude,
    OpenAI,
    Gemini,
}

public enum JobStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Canceled,
}

public enum ParallelismMode
{
    Auto,
    Manual,
}

public enum SchedulePeriodicity
{
    Daily,
    Weekly,
    Monthly,
}

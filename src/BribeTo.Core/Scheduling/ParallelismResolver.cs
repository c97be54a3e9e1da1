using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Scheduling;

/// <summary>Quantas execuções simultâneas: manual = o máximo escolhido; automático = a fatia dos núcleos.</summary>
public static class ParallelismResolver
{
    public static int Resolve(ParallelismSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var max = Math.Max(1, settings.MaxConcurrent);
        return settings.Mode == ParallelismMode.Manual
            ? max
            : Math.Clamp(Environment.ProcessorCount * settings.CpuCapPercent / 100, 1, max);
    }
}

using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Entities;

/// <summary>
/// The user's parallelism configuration, stored as a sub-object of the
/// settings. Defaults: 2 concurrent jobs, 80% CPU cap, 80% memory cap.
/// </summary>
public sealed class ParallelismSettings
{
    /// <summary>
    /// Has no initializer, so it starts at the enum's zero value while the numeric limits get
    /// explicit defaults.
    /// </summary>
    public ParallelismMode Mode { get; set; }
    public int MaxConcurrent { get; set; } = 2;
    /// <summary>
    /// Whole percentages, so 80 means 80%, not 0.8.
    /// </summary>
    public int CpuCapPercent { get; set; } = 80;
    public int MemoryCapPercent { get; set; } = 80;
}

/// <summary>
/// The persisted settings object: specialty, theme, parallelism and the
/// optional settings password hash.
/// </summary>
public sealed class AppSettings
{
    // The user's area, as Portuguese free text.
    public string Specialty { get; set; } = "engenheiro(a) civil";
    public string Theme { get; set; } = "system";
    /// <summary>
    /// Pre-built and init-only, so callers get an object without a null check.
    /// </summary>
    public ParallelismSettings Parallelism { get; init; } = new();

    /// <summary>
    /// Nullable on purpose — null (or absent key) = no password. Otherwise the
    /// stored password hash string, persisted verbatim.
    /// </summary>
    public string? SettingsPasswordHash { get; set; }
}

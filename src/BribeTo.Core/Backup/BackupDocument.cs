using BribeTo.Domain.Entities;

namespace BribeTo.Core.Backup;

/// <summary>
/// O conteúdo de um backup: configurações, cronogramas, provedores e, quando incluídas, as
/// memórias. As chaves de API só vêm quando <see cref="IncludesSecrets"/>.
/// </summary>
public sealed class BackupDocument
{
    public bool IncludesSecrets { get; set; }
    public bool IncludesMemories { get; set; }
    public AppSettings Settings { get; set; } = new();
    public Dictionary<string, string> SettingsKv { get; set; } = new();
    public List<Schedule> Schedules { get; set; } = [];
    public List<AIProviderConfig> Providers { get; set; } = [];
    public List<TemplateLearning> TemplateLearnings { get; set; } = [];
    public List<PersonalityLearning> PersonalityLearnings { get; set; } = [];
    public List<ContextMemory> ContextMemories { get; set; } = [];
}

/// <summary>Senha errada, arquivo adulterado ou de outro formato.</summary>
public sealed class BackupDecryptionException(string message) : Exception(message);

/// <summary>O backup não pôde ser gravado; o arquivo anterior fica intacto.</summary>
public sealed class BackupWriteException(string message) : Exception(message);

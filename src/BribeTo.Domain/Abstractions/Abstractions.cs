using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeTo.Domain.Decisions;
using BribeTo.Domain.Documents;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;

namespace BribeTo.Domain.Abstractions;

public interface IClock
{
    /// <summary>
    /// Time comes through this interface instead of the system clock, so callers can substitute a
    /// fixed value.
    /// </summary>
    DateTimeOffset UtcNow { get; }
    DateOnly Today { get; }
}

public interface IAppLogger
{
    void Log(LogEntry entry);
}

public interface IDocxToPdfConverter
{
    /// <summary>
    /// Check this before calling Convert, which returns nothing to report whether conversion was
    /// possible.
    /// </summary>
    bool IsAvailable { get; }
    void Convert(string docxPath, string pdfPath);
}

/// <summary>Converte um template PDF em DOCX.</summary>
public interface IPdfTemplateConverter
{
    int Version { get; }
    /// <summary>
    /// Success is reported only through the return value. The DOCX is written to outputDocxPath.
    /// </summary>
    bool TryConvert(string pdfPath, string outputDocxPath);
}

/// <summary>
/// Lê o conteúdo textual de um documento. <see cref="CanExtract"/> diz se o arquivo é suportado.
/// </summary>
public interface IDocumentTextExtractor
{
    bool CanExtract(string filePath);
    Task<string> ExtractTextAsync(string filePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Lê o documento-modelo já como objeto (<see cref="DocumentModel"/>). É distinto de
/// <see cref="IDocumentTextExtractor"/>, que lê o documento como texto.
/// </summary>
public interface IModelDocumentReader
{
    bool CanRead(string path);
    DocumentModel? Read(string path);

    /// Lê as imagens de referência embutidas no documento-modelo.
    IReadOnlyList<ModelImage> ReadImages(string path);
}

/// <summary>Dados brutos de uma imagem de referência lida do modelo.</summary>
public sealed record ModelImage(string SlotName, string MediaType, byte[] Data);

/// <summary>Preenche um template com os dados produzidos para o relatório.</summary>
public interface ITemplateFillEngine
{
    bool CanFill(string templatePath);
    bool SupportsAnnotations(string templatePath);
    string Outline(string templatePath);
    IReadOnlyList<string> Validate(string templatePath, FillSchema schema);
    /// <summary>
    /// Images are passed as file paths keyed by name, separate from the payload.
    /// </summary>
    void Fill(string templatePath, string outputPath, FillSchema schema, FillPayload payload, IReadOnlyDictionary<string, string> imagePathsByName);
}

public interface IReportWriter
{
    string Extension { get; }

    /// <summary>Escreve o relatório em arquivo.</summary>
    void Write(string path, string content, IReadOnlyList<string>? attachmentImages = null);
}

public interface IBatchDecisionStore
{
    void Create(BatchQuestion question, DateTimeOffset createdAt);
    BatchDecisionRecord? Get(string decisionId);
    /// <summary>
    /// The bool reports whether the answer was recorded, so callers must not assume it was.
    /// </summary>
    bool TryAnswer(string decisionId, string optionId, string answeredBy, DateTimeOffset answeredAt);
    IReadOnlyList<BatchDecisionRecord> Pending();
}

public interface IBatchDecisionPrompter
{
    Task<string?> AskAsync(BatchQuestion question, CancellationToken cancellationToken);
}

public interface IJobTracker
{
    /// <summary>
    /// The returned id is the handle that Update, Complete and Fail expect.
    /// </summary>
    string Begin(string scheduleId, string reportName);
    /// <summary>
    /// The int parameter does not itself limit progressPercent to any range.
    /// </summary>
    void Update(string jobId, string step, int progressPercent);
    void Complete(string jobId);
    void Fail(string jobId, string reason);
}

public interface ITemplateLearningStore
{
    /// <summary>
    /// One learning exists per schedule, provider and model. Null means none is stored for that
    /// combination.
    /// </summary>
    TemplateLearning? Get(string scheduleId, AIProviderType provider, string model);
    void Upsert(TemplateLearning learning);
    void Delete(string scheduleId, AIProviderType provider, string model);
    /// <summary>
    /// Takes only the schedule id, so it reaches entries for every provider and model of that
    /// schedule.
    /// </summary>
    void DeleteForSchedule(string scheduleId);
}

/// <summary>Store de <see cref="FillSchemaRecord"/>, indexado pelo hash do template.</summary>
public interface IFillSchemaStore
{
    /// <summary>
    /// The key is the template hash, so templates with the same hash share one record.
    /// </summary>
    FillSchemaRecord? Get(string templateSha);
    void Upsert(FillSchemaRecord record);
    void Delete(string templateSha);
}

/// <summary>Store de <see cref="ContextMemory"/> — um contexto por cronograma.</summary>
public interface IContextMemoryStore
{
    ContextMemory? Get(string scheduleId);
    void Upsert(ContextMemory memory);
    void Delete(string scheduleId);
}

public interface IPersonalityLearningStore
{
    /// <summary>
    /// Keyed by provider and specialty, not by schedule, unlike the template learning store.
    /// </summary>
    PersonalityLearning? Get(AIProviderType provider, string specialty);
    void Upsert(PersonalityLearning learning);
    void Delete(AIProviderType provider, string specialty);
}

public interface IScheduleRunLock
{
    /// <summary>
    /// Null means the lock was not taken. Disposing the returned object ends the hold.
    /// </summary>
    IDisposable? TryAcquire(string scheduleId);
}

using System;

namespace BribeTo.Domain.Entities;

/// <summary>
/// O que a IA aprendeu dos templates de um cronograma (o catálogo), por provedor e modelo;
/// <see cref="Fingerprint" /> identifica o conjunto de templates analisado.
/// </summary>
public sealed record TemplateLearning(
    string ScheduleId,
    AIProviderType Provider,
    string Model,
    string Fingerprint,
    DateTimeOffset AnalyzedAtUtc,
    string LearnedJson);

using System;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Entities;

/// <summary>
/// The persisted FillSchema JSON, keyed by the template hash
/// (<see cref="TemplateSha" />). Backs filling a schedule from a template.
/// Entity only; producing it (inducing/caching the LLM mapping) is done
/// elsewhere.
/// </summary>
public sealed record FillSchemaRecord(
    string TemplateSha,
    AIProviderType Provider,
    DateTimeOffset InducedAtUtc,
    string SchemaJson);

using System;
using BribeTo.AI;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Security.Abstractions;

namespace BribeTo.Pipeline;

/// <summary>
/// Resolve o contexto de uma execução: as três pastas do agendamento e o primeiro provedor dele
/// habilitado, com modelo e chave que abre. Usado pelo serviço e pelo app.
/// </summary>
public sealed class ScheduleReportContextProvider : IReportContextProvider
{
  private const string DefaultSpecialty = "engenheiro(a) civil";

  private readonly AIProviderConfigStore _providers;

  private readonly ISecretProtector _protector;

  private readonly AIProviderRegistry _registry;

  public ScheduleReportContextProvider(AIProviderConfigStore providers, ISecretProtector protector, AIProviderRegistry registry)
  {
    _providers = providers;
    _protector = protector;
    _registry = registry;
  }

  /// <summary>
  /// Returns null when a folder is missing or no provider is usable, so callers must handle null.
  /// </summary>
  public ReportContext? Resolve(Schedule schedule)
  {
    ArgumentNullException.ThrowIfNull(schedule);
    // Sem as três pastas configuradas não há contexto de relatório.
    if (string.IsNullOrEmpty(schedule.TemplatesPath) || string.IsNullOrEmpty(schedule.DraftsPath) || string.IsNullOrEmpty(schedule.DeliveryPath))
    {
      return null;
    }

    // A blank specialty falls back to the default, while the folder check above accepts
    // whitespace-only paths.
    var specialty = string.IsNullOrWhiteSpace(schedule.Specialty) ? DefaultSpecialty : schedule.Specialty;

    // Provedores selecionados e ativos com modelo, segredo descriptografável e implementação registrada:
    // o primeiro utilizável na ordem do agendamento é o escolhido.
    foreach (var type in schedule.Providers)
    {
      var config = _providers.Get(type);
      if (config is null || !config.Enabled || string.IsNullOrEmpty(config.SelectedModel) || string.IsNullOrEmpty(config.ApiKeyProtected))
      {
        continue;
      }

      // A key that fails to decrypt skips this provider instead of failing the whole resolve.
      var key = TryDecrypt(config.ApiKeyProtected);
      if (key is null || !_registry.TryGet(type, out var provider))
      {
        continue;
      }

      return new ReportContext(
          schedule.Id,
          specialty,
          schedule.TemplatesPath!,
          schedule.DraftsPath!,
          schedule.DeliveryPath!,
          provider,
          config.SelectedModel,
          key,
          schedule.AgentLearningEnabled,
          schedule.AgentLearningIntervalDays,
          config.Parameters,
          schedule.SelfReviewEnabled,
          schedule.WorkMode);
    }

    return null;
  }

  private string? TryDecrypt(string protectedBase64)
  {
    try
    {
      // The stored value is Base64 of the protected bytes, and the plaintext is UTF-8.
      return System.Text.Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(protectedBase64)));
    }
    catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
    {
      return null;
    }
  }
}

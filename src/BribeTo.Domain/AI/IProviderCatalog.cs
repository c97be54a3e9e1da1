using BribeTo.Domain;

namespace BribeTo.Domain.AI;

public interface IProviderCatalog
{
    /// <summary>
    /// Returns a snapshot for the given provider type, or null when none is known.
    /// </summary>
    ProviderCapabilitySnapshot? TryGetSnapshot(AIProviderType type);
}

using BribeTo.Domain;

namespace BribeTo.Domain.AI;

public interface IProviderCatalog
{
    /// <summary>
    /// Returns a snapshot for the given provider type. The return type is not nullable.
    /// </summary>
    ProviderCapabilitySnapshot TryGetSnapshot(AIProviderType type);
}

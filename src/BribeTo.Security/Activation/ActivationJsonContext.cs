namespace BribeTo.Security.Activation
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON serialization context for hardware fingerprint activation types.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(ActivationRecord))]
    internal sealed partial class ActivationJsonContext : JsonSerializerContext
    {
    }
}

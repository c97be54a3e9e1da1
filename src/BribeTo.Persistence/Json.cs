using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeTo.Persistence;

/// <summary>
/// Opções de serialização compartilhadas pelos stores. Enums serializam como string para
/// o JSON ser legível no diagnóstico e resistente a reordenação no enum em código.
/// Internal porque é detalhe de persistência.
/// </summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };
}

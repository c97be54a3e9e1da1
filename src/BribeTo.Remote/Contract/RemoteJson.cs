using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeTo.Remote.Contract;

/// <summary>O JSON de todos os lados do acesso remoto: padrões web, enums como texto.</summary>
public static class RemoteJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Deserialize<T>(byte[] utf8Json) =>
        JsonSerializer.Deserialize<T>(utf8Json, Options)
        ?? throw new JsonException($"Payload vazio para {typeof(T).Name}.");
}

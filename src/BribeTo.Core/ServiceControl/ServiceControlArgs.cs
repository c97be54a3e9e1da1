namespace BribeTo.Core.ServiceControl;

/// <summary>
/// Construtor puro dos argumentos do SC.exe (usado com Process.ArgumentList — sem
/// interpolação de shell, cada elemento vira um argumento atômico).
/// </summary>
public static class ServiceControlArgs
{
    /// <summary>
    /// Argumentos de <c>sc create</c>. A sintaxe do <c>sc.exe</c> exige o valor APÓS
    /// cada "=" como argumento separado — <c>binPath= caminho</c>,
    /// <c>DisplayName= ...</c> e <c>start= auto</c>.
    /// </summary>
    /// <param name="serviceName">Nome canônico do serviço.</param>
    /// <param name="exePath">Caminho da exe do serviço.</param>
    /// <param name="displayName">Nome amigável exibido no SCM.</param>
    /// <exception cref="ArgumentException">Argumento em branco.</exception>
    public static IReadOnlyList<string> Create(string serviceName, string exePath, string displayName)
    {
        // Every value is checked before building the list, so sc.exe never receives an empty
        // argument that would shift its name=value pairs.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // Each "key=" and its value are separate list items because sc.exe expects the space after
        // "="; passed through ArgumentList, a path with spaces stays one argument without quoting.
        return ["create", serviceName, "binPath=", exePath,
            "DisplayName=", displayName, "start=", "auto"];
    }

    /// <summary>Argumentos de <c>sc delete</c>.</summary>
    /// <param name="serviceName">Nome canônico do serviço.</param>
    /// <exception cref="ArgumentException">Argumento em branco.</exception>
    public static IReadOnlyList<string> Delete(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        return ["delete", serviceName];
    }

    /// <summary>Argumentos de <c>sc start</c>.</summary>
    /// <param name="serviceName">Nome canônico do serviço.</param>
    /// <exception cref="ArgumentException">Argumento em branco.</exception>
    public static IReadOnlyList<string> Start(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        return ["start", serviceName];
    }

    /// <summary>Argumentos de <c>sc stop</c>.</summary>
    /// <param name="serviceName">Nome canônico do serviço.</param>
    /// <exception cref="ArgumentException">Argumento em branco.</exception>
    public static IReadOnlyList<string> Stop(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        return ["stop", serviceName];
    }
}

/*
 * Starts the service executable next to the app with the given verb through the shell's elevation
 * prompt, waits for it, and turns the exit code into a message.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BribeTo.App;

/// <summary>Roda o executável do serviço com um verbo (install, uninstall, start, stop), elevado, e diz o resultado.</summary>
internal static class ServiceLauncher
{
    private const string ServiceExe = "BribeTo.Service.exe";

    public static string Run(string verb)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, ServiceExe);
        // No process is started when the executable is missing.
        if (!File.Exists(exe)) return "O executável do serviço não foi encontrado ao lado do aplicativo.";
        try
        {
            // The "runas" verb needs UseShellExecute. A null process is turned into a
            // Win32Exception so it takes the same catch path.
            using var process = Process.Start(new ProcessStartInfo(exe, verb) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })
                ?? throw new Win32Exception();
            process.WaitForExit();
            // The success text appears only for exit code 0 with a known verb. Example: ("start",
            // 0) gives "Serviço iniciado.", while an unknown verb with 0 falls to the generic code
            // message.
            return (verb, process.ExitCode) switch
            {
                ("start", 0) => "Serviço iniciado.",
                ("stop", 0) => "Serviço parado.",
                ("install", 0) => "Serviço instalado.",
                ("uninstall", 0) => "Serviço removido.",
                (_, 1056) => "O serviço já está em execução.",
                (_, 1062) => "O serviço não estava em execução.",
                (_, 1060) => "O serviço não está instalado.",
                (_, 1073) => "O serviço já está instalado.",
                (_, 5) => "Permissão negada: é preciso ser administrador.",
                (_, var code) => $"O serviço respondeu com o código {code}.",
            };
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the user declines the elevation prompt.
            return "Operação cancelada ou sem permissão de administrador.";
        }
    }
}

/*
 * Manages the service by building argument lists with ServiceControlArgs and running sc.exe. It
 * returns sc.exe's exit code, or an error code when sc.exe cannot start.
 */
using System.ComponentModel;
using System.Diagnostics;
using BribeTo.Core.ServiceControl;

namespace BribeTo.Infrastructure.Windows;

/// <summary>Instala, remove, inicia e para o serviço pelo <c>sc.exe</c>; devolve o código de saída dele.</summary>
public static class WindowsServiceController
{
    public const string ServiceName = "BribeTo";
    public const string DisplayName = "O Estagiário";

    public static int Install() =>
        Sc(ServiceControlArgs.Create(ServiceName, Environment.ProcessPath ?? throw new InvalidOperationException("Executável desconhecido."), DisplayName));

    public static int Uninstall()
    {
        // Stop's result is ignored, so deletion is attempted whether or not the service was
        // running.
        Stop();
        return Sc(ServiceControlArgs.Delete(ServiceName));
    }

    public static int Start() => Sc(ServiceControlArgs.Start(ServiceName));

    public static int Stop() => Sc(ServiceControlArgs.Stop(ServiceName));

    private static int Sc(IReadOnlyList<string> args)
    {
        var info = new ProcessStartInfo("sc.exe") { UseShellExecute = false };
        // ArgumentList passes each argument separately, so values with spaces need no manual
        // quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info) ?? throw new Win32Exception("sc.exe não iniciou.");
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception ex)
        {
            Console.Error.WriteLine($"Não foi possível executar o sc.exe: {ex.Message}");
            // When sc.exe cannot start, the native error code is returned, or 1 if that code is 0.
            return ex.NativeErrorCode != 0 ? ex.NativeErrorCode : 1;
        }
    }
}

/*
 * Collects three machine identifiers, namely the registry MachineGuid, the SMBIOS UUID and the
 * baseboard serial. Each read goes through Try, so a failure becomes null, and on non-Windows
 * systems all three are null.
 */
using System.Management;
using System.Runtime.Versioning;
using BribeTo.Security.Fingerprint;
using Microsoft.Win32;

namespace BribeTo.Infrastructure.Windows.Security;

/// <summary>
/// Lê MachineGuid (registro, visão 64 bits), o UUID SMBIOS e o número de série da placa-mãe
/// (WMI). Cada leitura que falha vira null; <see cref="Capture"/> nunca lança.
/// </summary>
public sealed class WindowsMachineComponentsProvider : IMachineComponentsProvider
{
    public MachineComponents Capture() => OperatingSystem.IsWindows()
        ? new(Try(MachineGuid),
              Try(() => Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")),
              Try(() => Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")))
        : new(null, null, null);

    [SupportedOSPlatform("windows")]
    private static string? MachineGuid()
    {
        // The 64-bit view makes a 32-bit process read the same key a 64-bit one would.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    [SupportedOSPlatform("windows")]
    private static string? Wmi(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        // Returns the first non-empty value, trimmed. Each result object is disposed as the loop
        // moves on.
        foreach (var item in searcher.Get())
        {
            using (item)
            {
                if (item[property]?.ToString() is { Length: > 0 } value) return value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Swallows every exception from the read and returns null.
    /// </summary>
    private static string? Try(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/*
 * Builds a host identity from the machine name plus the MAC and first IPv4 address of one chosen
 * network interface. Each lookup is guarded on its own, so a failure or null leaves only that
 * field as an empty string. If no interface can be chosen, both MAC and IP are empty.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>
/// Levanta nome/MAC/IP do servidor no host. Cada consulta que falha → vazia (nunca derruba
/// o serviço).
/// </summary>
public sealed class ServerIdentityProvider
{
    public ServerIdentity Capture()
    {
        var machineName = Safe(() => Environment.MachineName);
        NetworkInterface? nic;
        // Interface selection is guarded separately because Safe only wraps string-returning
        // calls.
        try { nic = BestNic(); }
        catch (Exception) { nic = null; }
        var mac = nic is null ? "" : Safe(() => FormatMac(nic.GetPhysicalAddress()));
        var ip = nic is null ? "" : Safe(() => LocalIPv4(nic));
        return new ServerIdentity(machineName, mac, ip);
    }

    private static NetworkInterface? BestNic()
    {
        // Keeps interfaces that are up and neither loopback nor tunnel. Among those with an IPv4
        // address, sorting by IsPhysical descending puts physical ones first, keeping their
        // original order. If none has IPv4, the first remaining one is used; if the list is empty,
        // null.
        var all = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                     && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .ToList();
        // Preferência: IPv4 + interface física. Faz fallback até "qualquer uma".
        return all.Where(HasIPv4).OrderByDescending(IsPhysical).FirstOrDefault()
            ?? all.FirstOrDefault();
    }

    private static bool HasIPv4(NetworkInterface n) =>
        n.GetIPProperties().UnicastAddresses
            .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

    private static bool IsPhysical(NetworkInterface n) => n.NetworkInterfaceType
        is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
        or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT;

    private static string LocalIPv4(NetworkInterface n) =>
        n.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            ?.Address.ToString() ?? "";

    private static string FormatMac(System.Net.NetworkInformation.PhysicalAddress mac)
    {
        var bytes = mac.GetAddressBytes();
        // Each byte becomes two uppercase hex digits joined by colons, e.g. bytes 0x0A, 0x1B give
        // "0A:1B"; an empty address gives "".
        return bytes.Length == 0 ? "" : string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Maps both a null result and any exception to "", so Capture never passes a null field.
    /// </summary>
    private static string Safe(Func<string?> f)
    {
        try { return f() ?? ""; }
        catch (Exception) { return ""; }
    }
}

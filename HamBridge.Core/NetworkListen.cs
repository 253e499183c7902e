using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HamBridge.Core;

/// <summary>One IPv4 address a listener bound to all interfaces can be reached on.</summary>
public sealed record ListenEndpoint(IPAddress Address, ListenEndpointKind Kind, string Label);

/// <summary>The machine's IPv4 endpoints, for showing where an all-interfaces listener is reachable.</summary>
public static class NetworkListen
{
    /// <summary>IPv4 addresses of the interfaces that are up.</summary>
    public static IReadOnlyList<ListenEndpoint> ListIPv4Endpoints()
    {
        var list = new List<ListenEndpoint>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down are skipped, but a loopback interface is kept whatever its
            // status.
            if (nic.OperationalStatus != OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var address in nic.GetIPProperties().UnicastAddresses.Select(u => u.Address))
            {
                // Only IPv4 addresses pass, which also guarantees KindOf a four-byte array to
                // index.
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                var kind = KindOf(nic, address);
                // The label is the kind followed by the interface name, e.g. "Loopback (lo)".
                list.Add(new ListenEndpoint(address, kind, $"{kind} ({nic.Name})"));
            }
        }

        return list;
    }

    private static ListenEndpointKind KindOf(NetworkInterface nic, IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        // Loopback wins over every later test, whether it is judged by interface type or by the
        // address itself.
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || IPAddress.IsLoopback(address))
        {
            return ListenEndpointKind.Loopback;
        }

        // Tailscale hands out addresses from the carrier-grade NAT range 100.64.0.0/10.
        if (nic.Name.Contains("tailscale", System.StringComparison.OrdinalIgnoreCase)
            || (bytes[0] == 100 && (bytes[1] & 0xC0) == 64))
        {
            return ListenEndpointKind.Tailscale;
        }

        return nic.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => ListenEndpointKind.Vpn,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.GigabitEthernet => ListenEndpointKind.Ethernet,
            NetworkInterfaceType.Wireless80211 => ListenEndpointKind.Wifi,
            _ => ListenEndpointKind.Other,
        };
    }
}

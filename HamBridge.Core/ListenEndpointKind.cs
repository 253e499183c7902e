namespace HamBridge.Core;

/// <summary>How an IPv4 address is reached (loopback, Tailscale, etc.).</summary>
public enum ListenEndpointKind
{
    /// <summary>
    /// No explicit values, so any stored number depends on this declaration order.
    /// </summary>
    Loopback,
    Tailscale,
    Vpn,
    Ethernet,
    Wifi,
    Other,
}

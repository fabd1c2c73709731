using System.Net;

namespace CyneRex.AI.McpHosting;

/// <summary>
/// Admission rule for the sidecar's local HTTP listener: only callers on this machine are served.
/// </summary>
public static class SidecarIngress
{
    /// <summary>
    /// True for IPv4 and IPv6 loopback, including IPv4 loopback mapped into IPv6; false for null.
    /// </summary>
    public static bool IsLoopbackAddress(IPAddress? address)
    {
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }
}

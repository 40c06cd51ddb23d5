using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pelsavik.Web.Mobile;

/// <summary>Die Adressen, unter denen Handys im lokalen Netz diesen PC erreichen.</summary>
public static class LocalNetwork
{
    /// <summary>IPv4-Adressen der aktiven Netzwerkkarten, ohne Loopback.</summary>
    public static List<string> GetAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
        .Select(a => a.ToString())
        .Distinct()
        .ToList();
}

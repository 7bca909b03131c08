using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelnoDex.App.Services;

public static class NetworkInfo
{
    /// <summary>O IPv4 deste PC na rede (a primeira interface ativa que não é loopback), ou 127.0.0.1.</summary>
    public static string LocalIPv4()
    {
        try
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address is not null) return address.Address.ToString();
        }
        catch { /* sem acesso às interfaces */ }
        return "127.0.0.1";
    }
}

using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelnoDex.App.Services;

/// <summary>No PC que partilha: mantém uma ligação livre ao relay em nome deste PC e, quando um operador
/// a pede, liga-a ao serviço USB/IP local (127.0.0.1:3240) pelo túnel cifrado.</summary>
public class PostoAgent
{
    public const int UsbIpPort = 3240;
    private readonly string _relayHost;
    private readonly int _relayPort;
    private CancellationTokenSource? _cts;

    public PostoAgent(string relayHost, int relayPort)
    {
        _relayHost = relayHost;
        _relayPort = relayPort;
    }

    public bool Running => _cts is not null;

    public void Start(string token, string pcName)
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = ServeAsync(token, pcName, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task ServeAsync(string token, string pcName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var relay = new TcpClient();
            try
            {
                await relay.ConnectAsync(_relayHost, _relayPort, ct);
                var stream = relay.GetStream();
                await RelayLine.WriteAsync(stream, $"POSTO {token} {pcName}", ct);
                var reply = await RelayLine.ReadAsync(stream, ct); // espera por um operador
                if (reply != "GO") throw new IOException(reply);
                _ = BridgeAsync(relay, ct); // esta sessão segue; abre logo a próxima ligação livre
                continue;
            }
            catch { relay.Dispose(); }
            try { await Task.Delay(3000, ct); } catch { break; } // relay indisponível: tenta de novo
        }
    }

    private static async Task BridgeAsync(TcpClient relay, CancellationToken ct)
    {
        using (relay)
        using (var local = new TcpClient())
        {
            try
            {
                await local.ConnectAsync(IPAddress.Loopback, UsbIpPort, ct);
                await EncryptedTunnel.BridgeAsync(relay.GetStream(), local.GetStream(), isPosto: true, ct);
            }
            catch { /* sessão terminada */ }
        }
    }
}

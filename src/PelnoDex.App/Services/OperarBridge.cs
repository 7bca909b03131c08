using System.Net;
using System.Net.Sockets;

namespace PelnoDex.App.Services;

/// <summary>No PC que opera: uma porta local onde o `usbip attach` se liga; cada ligação segue pelo relay
/// até ao PostoAgent do PC escolhido, pelo túnel cifrado.</summary>
public class OperarBridge
{
    private readonly string _relayHost;
    private readonly int _relayPort;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public OperarBridge(string relayHost, int relayPort)
    {
        _relayHost = relayHost;
        _relayPort = relayPort;
    }

    public bool Running => _listener is not null;

    /// <summary>Abre a porta local para o PC pcName da conta do token; devolve-a.</summary>
    public int Start(string token, string pcName)
    {
        _listener?.Stop(); // as sessões abertas (dispositivos já ligados) seguem
        _cts ??= new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _ = AcceptAsync(_listener, token, pcName, _cts.Token);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cts = null;
    }

    private async Task AcceptAsync(TcpListener listener, string token, string pcName, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
                _ = BridgeAsync(await listener.AcceptTcpClientAsync(ct), token, pcName, ct);
        }
        catch { /* porta fechada */ }
    }

    private async Task BridgeAsync(TcpClient local, string token, string pcName, CancellationToken ct)
    {
        using (local)
        using (var relay = new TcpClient())
        {
            try
            {
                await relay.ConnectAsync(_relayHost, _relayPort, ct);
                var stream = relay.GetStream();
                await RelayLine.WriteAsync(stream, $"OPERAR {token} {pcName}", ct);
                if (await RelayLine.ReadAsync(stream, ct) != "OK") return; // recusado: o usbip vê a ligação fechar
                await EncryptedTunnel.BridgeAsync(stream, local.GetStream(), isPosto: false, ct);
            }
            catch { /* sessão terminada */ }
        }
    }
}

// Stand-in do relay de dispositivos PelnoDex (porta 7443 do anfitrião da API): junta a ligação de um
// operador ("OPERAR token pc") a uma ligação livre desse PC ("POSTO token pc") da mesma conta e passa
// os bytes (já cifrados pelo EncryptedTunnel) nos dois sentidos.
using System.Net;
using System.Net.Sockets;
using PelnoDex.App.Services;

namespace PelnoDex.Backend;

public class Relay : BackgroundService
{
    public const int Port = 7443;
    private readonly Store _store;
    private readonly IPAddress _address;
    private readonly List<(string Pc, int AccountId, TcpClient Client)> _idle = new();

    public Relay(Store store, IConfiguration config)
    {
        _store = store;
        // o relay escuta no mesmo anfitrião que a API (--urls)
        var url = (config["urls"] ?? "http://127.0.0.1:5080").Split(';')[0];
        var host = new Uri(url.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0")).Host;
        _address = IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Loopback;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var listener = new TcpListener(_address, Port);
        listener.Start();
        try
        {
            while (!ct.IsCancellationRequested)
                _ = HandleAsync(await listener.AcceptTcpClientAsync(ct), ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            listener.Stop();
            lock (_idle) foreach (var idle in _idle) idle.Client.Dispose();
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            var stream = client.GetStream();
            var parts = (await RelayLine.ReadAsync(stream, ct)).Split(' ', 3);
            if (parts.Length < 3 || _store.FindToken(parts[1]) is not { } owner)
            {
                await RelayLine.WriteAsync(stream, "ERR Token inválido.", ct);
                client.Dispose();
                return;
            }
            if (parts[0] == "POSTO")
            {
                lock (_idle) _idle.Add((parts[2], owner.Account.Id, client)); // fica à espera de um operador
                return;
            }

            var pc = parts[2];
            TcpClient? posto = null;
            string? refusal = null;
            lock (_idle)
            {
                _idle.RemoveAll(i => IsClosed(i.Client));
                var forPc = _idle.Where(i => string.Equals(i.Pc, pc, StringComparison.OrdinalIgnoreCase)).ToList();
                var match = forPc.FirstOrDefault(i => i.AccountId == owner.Account.Id);
                if (match.Client is not null) { _idle.Remove(match); posto = match.Client; }
                else refusal = forPc.Count > 0 ? $"ERR O PC «{pc}» pertence a outra conta." : $"ERR O PC «{pc}» não está ligado ao relay.";
            }
            if (posto is null)
            {
                await RelayLine.WriteAsync(stream, refusal!, ct);
                client.Dispose();
                return;
            }
            using (client)
            using (posto)
            {
                await RelayLine.WriteAsync(posto.GetStream(), "GO", ct);
                await RelayLine.WriteAsync(stream, "OK", ct);
                await Task.WhenAny(stream.CopyToAsync(posto.GetStream(), ct), posto.GetStream().CopyToAsync(stream, ct));
            }
        }
        catch { client.Dispose(); }
    }

    private static bool IsClosed(TcpClient c)
    {
        try { return c.Client.Poll(0, SelectMode.SelectRead) && c.Client.Available == 0; }
        catch { return true; }
    }
}

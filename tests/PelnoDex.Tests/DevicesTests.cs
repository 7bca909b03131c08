/*
 * Runs one device scenario end to end through the real relay: sharing a device of this PC, a
 * client PC paired to the account, attaching its devices, and a remote job with chat and stop. A
 * second test speaks the relay's handshake directly to check its two refusals. The client PC is
 * played in process by a JobsClient holding the claimed token and a PostoAgent that keeps a free
 * connection open at the relay. Imports end at the fixture's loopback listener, whose recorded
 * lines show what came through.
 */
using System.Net.Sockets;
using System.Text;
using PelnoDex.App.Services;
using PelnoDex.App.ViewModels;
using PelnoDex.Backend;

namespace PelnoDex.Tests;

[Collection("backend")]
public class DevicesTests
{
    private const string ClientPc = "PC-CLIENTE";
    private readonly StubFixture _stub;
    public DevicesTests(StubFixture stub) => _stub = stub;

    [Fact]
    public async Task Share_attach_through_the_relay_and_a_remote_job()
    {
        var services = await _stub.LoginAsync();
        var nav = new RecordingNavigator();
        var home = new HomeViewModel(services, nav);
        var local = await Wait.For(() => home.Computers.FirstOrDefault(c => c.IsThisPc)?.Devices.FirstOrDefault(d => d.BusId == "1-4"));

        // Partilhar e deixar de partilhar um dispositivo deste PC
        Assert.False(local.IsShared);
        await Wait.Execute(home.ToggleShareCommand, local);
        // Sharing is confirmed on the server side: the account's device list must show this
        // machine's "1-4".
        await Wait.For(async () => (await services.Backend.ListAccountDevicesAsync())
            .Any(d => d.HostName == Environment.MachineName && d.BusId == "1-4"));
        Assert.True(services.PostoAgent.Running);
        var shared = await Wait.For(() => home.Computers.Single(c => c.IsThisPc).Devices.FirstOrDefault(d => d.BusId == "1-4" && d.IsShared));
        await Wait.Execute(home.ToggleShareCommand, shared);
        // Unsharing must remove every device of this machine from the account list.
        await Wait.For(async () => !(await services.Backend.ListAccountDevicesAsync()).Any(d => d.HostName == Environment.MachineName));

        // Um PC de cliente acoplado à conta, como o ClientViewModel o arranca
        var client = new JobsClient(_stub.Url);
        // The code's label "Loja" is what the remote job later reports as ClientName.
        var claim = await client.ClaimAsync(await services.Jobs.GenerateCodeAsync("Loja"), ClientPc);
        client.SetToken(claim.Token);
        var clientDevices = await services.Server.ListAsync();
        // The client PC announces this machine's own device list, which is why it also has a "1-4"
        // below.
        await client.AnnounceAsync(ClientPc, NetworkInfo.LocalIPv4(), clientDevices);
        var clientAgent = new PostoAgent(services.RelayHost, services.RelayPort);
        // The agent opens the client PC's free relay connection with the claimed token, which the
        // relay files under PC-CLIENTE and the demo account.
        clientAgent.Start(claim.Token, ClientPc);
        try
        {
            await Wait.Execute(home.RefreshCommand);
            var remote = await Wait.For(() => home.Computers.FirstOrDefault(c => c.Name == ClientPc)?.Devices.FirstOrDefault(d => d.BusId == "2-1"));

            // Sem licença não liga; com licença liga pelo OperarBridge → relay → PostoAgent → 3240 e desliga
            await Wait.Execute(home.ToggleAttachCommand, remote);
            await Wait.For(() => home.Status.StartsWith("Sem licença ativa"));
            Assert.Null(remote.AttachedPort);

            _stub.Store.GrantLicense(Store.DemoEmail, "mensal", TimeSpan.FromDays(30));
            // The session is refreshed so the licence granted in the Store becomes visible to the
            // app.
            await services.Backend.RefreshAsync();
            await Wait.Execute(home.ToggleAttachCommand, remote);
            await Wait.For(() => remote.AttachedPort);
            Assert.True(remote.IsShared);
            // The import line reaching the fixture's listener proves the bytes went through
            // OperarBridge, the relay and the PostoAgent to port 3240.
            lock (_stub.UsbIpLines) Assert.Contains("OP_REQ_IMPORT 2-1", _stub.UsbIpLines);
            // Com outro ligado, desligar um não fecha o OperarBridge; desligar o último fecha
            var second = home.Computers.Single(c => c.Name == ClientPc).Devices.First(d => d.BusId == "1-4");
            await Wait.Execute(home.ToggleAttachCommand, second);
            await Wait.For(() => second.AttachedPort);
            await Wait.Execute(home.ToggleAttachCommand, remote);
            // After the first device is detached the bridge must still run because the second is
            // attached; only the last detach stops it.
            await Wait.For(() => !remote.IsShared && remote.AttachedPort is null);
            Assert.True(services.OperarBridge.Running);
            await Wait.Execute(home.ToggleAttachCommand, second);
            await Wait.For(() => !second.IsShared);
            Assert.False(services.OperarBridge.Running);

            // Trabalho remoto: o cliente vê-o ativo, mensagens nos dois sentidos, e terminar acaba-o
            await Wait.Execute(home.StartJobCommand, remote);
            await Wait.For(() => home.IsJobActive);
            var job = await Wait.For(() => client.GetActiveJobAsync(ClientPc));
            // A job started from the home screen is expected to lock the client PC and carry the
            // pairing code's label.
            Assert.True(job.Lock);
            Assert.Equal("Loja", job.ClientName);

            home.ChatInput = "Olá, vou ligar a impressora.";
            await Wait.Execute(home.SendChatCommand);
            // Messages from the home screen arrive with sender "tech"; the client answers as
            // "client" below.
            await Wait.For(async () => (await client.GetMessagesAsync(job.Id, 0)).Messages.Any(m => m.Sender == "tech" && m.Body == "Olá, vou ligar a impressora."));
            await client.SendMessageAsync(job.Id, "client", "Obrigado");
            await Wait.For(() => home.JobMessages.Any(m => m.Sender == "client" && m.Body == "Obrigado"));

            // Terminar com a sessão expirada falha: o trabalho continua ativo e o cliente bloqueado
            var token = services.Backend.Current!.Token;
            TokenOwner? owner;
            // Removing the session token from the Store, under its Gate, makes the server reject
            // the next call as from an expired session; the removed owner is kept to restore it.
            lock (_stub.Store.Gate) _stub.Store.Tokens.Remove(token, out owner);
            await Wait.Execute(home.StopJobCommand);
            await Wait.For(() => home.Status.StartsWith("Não consegui terminar o trabalho"));
            Assert.True(home.IsJobActive);
            Assert.NotNull(await client.GetActiveJobAsync(ClientPc));
            // The token is put back so the second stop below succeeds with the same session.
            lock (_stub.Store.Gate) _stub.Store.Tokens[token] = owner!;

            await Wait.Execute(home.StopJobCommand);
            await Wait.For(async () => (await client.GetMessagesAsync(job.Id, 0)).Status == "ended");
            Assert.Null(await client.GetActiveJobAsync(ClientPc));
        }
        finally
        {
            // Stopping the agent and logging out in finally keeps this test's relay connection and
            // bridge from lingering into other tests.
            clientAgent.Stop();
            await Wait.Execute(home.LogoutCommand);
        }
    }

    [Fact]
    public async Task The_relay_refuses_another_accounts_pc_and_an_unknown_pc()
    {
        var owner = await _stub.LoginAsync();
        // The PC is claimed with a code from the demo account, so the relay files it under that
        // account.
        var claim = await new JobsClient(_stub.Url).ClaimAsync(await owner.Jobs.GenerateCodeAsync(), "PC-ALHEIO");
        var agent = new PostoAgent(owner.RelayHost, owner.RelayPort);
        agent.Start(claim.Token, "PC-ALHEIO");
        try
        {
            var other = new AppServices();
            var session = await other.Backend.RegisterAsync("Outra", $"outra-{Guid.NewGuid():N}@devices.example", "x");
            // espera que o PostoAgent tenha a ligação livre no relay
            var reply = await Wait.For(async () => await AskRelayAsync(owner, session.Token, "PC-ALHEIO") is { } r && !r.Contains("não está ligado") ? r : null);
            // The relay finds the PC by name but under another account, so it gives this refusal
            // instead of a connection.
            Assert.Equal("ERR O PC «PC-ALHEIO» pertence a outra conta.", reply);
            Assert.Equal("ERR O PC «PC-NENHUM» não está ligado ao relay.", await AskRelayAsync(owner, session.Token, "PC-NENHUM"));
        }
        finally { agent.Stop(); }
    }

    /// <summary>
    /// Speaks the relay handshake by hand, one newline-ended "OPERAR token pc" line, and returns
    /// the single reply line without going further.
    /// </summary>
    private static async Task<string?> AskRelayAsync(AppServices services, string token, string pc)
    {
        using var relay = new TcpClient();
        await relay.ConnectAsync(services.RelayHost, services.RelayPort);
        await relay.GetStream().WriteAsync(Encoding.UTF8.GetBytes($"OPERAR {token} {pc}\n"));
        return await new StreamReader(relay.GetStream()).ReadLineAsync();
    }
}

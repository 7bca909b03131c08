using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;
using PelnoDex.App.ViewModels;
using PelnoDex.Backend;

namespace PelnoDex.Tests;

/// <summary>O stand-in do backend (API + relay) em processo, os stand-ins do usbipd/usbip no PATH e,
/// no lugar do serviço do usbipd-win, um ouvinte em 127.0.0.1:3240 que responde a cada linha.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication? _app;
    private TcpListener? _usbIpService;

    public string Url { get; private set; } = "";
    public Store Store => _app!.Services.GetRequiredService<Store>();
    public List<string> UsbIpLines { get; } = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; after StartAsync the app's Urls holds the address
        // actually bound, which becomes Url.
        _app = BackendStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
        Environment.SetEnvironmentVariable("PELNODEX_API", Url);

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PelnoDex.slnx"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "usbip") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // A new folder name per run keeps USB state from earlier runs out of these tests.
        Environment.SetEnvironmentVariable("PELNODEX_USB_STATE", Path.Combine(Path.GetTempPath(), $"pelnodex-usb-{Guid.NewGuid():N}"));

        _usbIpService = new TcpListener(IPAddress.Loopback, PostoAgent.UsbIpPort);
        _usbIpService.Start();
        _ = ServeUsbIpAsync(_usbIpService);
    }

    /// <summary>
    /// Serves one connection at a time; stopping the listener makes the accept throw, which the
    /// catch turns into the end of the loop.
    /// </summary>
    private async Task ServeUsbIpAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var reader = new StreamReader(client.GetStream());
                var line = await reader.ReadLineAsync() ?? "";
                // Locked because tests read UsbIpLines under the same lock from their own threads.
                lock (UsbIpLines) UsbIpLines.Add(line);
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("OK " + line + "\n"));
            }
        }
        catch { /* parado */ }
    }

    /// <summary>Uma sessão na conta, com os tokens nos clientes como MainViewModel.SyncTokens os põe.</summary>
    public async Task<AppServices> LoginAsync(string email = Store.DemoEmail, string password = "demo")
    {
        var services = new AppServices();
        var session = await services.Backend.LoginAsync(email, password);
        // The session token is set on each of the Jobs, Support and Telemetry clients one by one.
        services.Jobs.SetToken(session.Token);
        services.Support.SetToken(session.Token);
        services.Telemetry.SetToken(session.Token);
        return services;
    }

    public async Task DisposeAsync()
    {
        // Stopping the listener first ends ServeUsbIpAsync before the backend is disposed.
        _usbIpService?.Stop();
        if (_app is not null) await _app.DisposeAsync();
    }
}

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<StubFixture> { }

/// <summary>
/// Records each navigation as a name: the view-model's type name, or a fixed name for the named
/// targets, so tests can assert where a flow went.
/// </summary>
public class RecordingNavigator : INavigator
{
    public List<string> Calls { get; } = new();
    public void Navigate(ObservableObject viewModel) => Calls.Add(viewModel.GetType().Name);
    public void NavigateToRoleSelect() => Calls.Add("RoleSelect");
    public void NavigateToLogin() => Calls.Add("Login");
    public void NavigateToClientPairing() => Calls.Add("ClientPairing");
    public void NavigateToClient() => Calls.Add("Client");
    public void NavigateToSupport() => Calls.Add("Support");
}

public static class Wait
{
    /// <summary>Espera (até 20 s) que a condição se cumpra; as view-models trabalham em segundo plano.</summary>
    public static async Task<T> For<T>(Func<Task<T?>> probe)
    {
        // Polls every 100 ms for up to 20 s; a result counts only if it is not null and not false,
        // so a bool probe waits for true and an object probe returns the object, e.g. a device
        // once it is listed.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
        {
            try { if (await probe() is { } value && value is not false) return value; }
            catch when (DateTime.UtcNow < deadline) { /* coleção a mudar noutro fio */ }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("A condição não se cumpriu.");
        }
    }

    public static Task<T> For<T>(Func<T?> probe) => For(() => Task.FromResult(probe()));

    /// <summary>Executa o comando quando ele o permitir (como o botão ficaria ativo).</summary>
    public static async Task Execute(System.Windows.Input.ICommand command, object? parameter = null)
    {
        // Waits until CanExecute is true, then executes without waiting for the command's work,
        // which is why callers follow with Wait.For.
        await For(() => command.CanExecute(parameter));
        command.Execute(parameter);
    }
}

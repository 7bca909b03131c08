using System.Runtime.Versioning;

namespace PelnoDex.App.Services;

/// <summary>Composição de dependências do cliente (sem framework de DI).</summary>
[SupportedOSPlatform("windows")]
public class AppServices
{
    // API do backend (produção). Sobrescrever com a variável de ambiente PELNODEX_API
    // para apontar a um servidor local (http://localhost:5080) durante desenvolvimento.
    public const string DefaultApiUrl = "https://usb-relay.example";

    public IBackendClient Backend { get; }
    public IUsbDeviceEnumerator Enumerator { get; }
    public IShareServer Server { get; private set; }
    public IAttachClient Client { get; private set; }
    public IDependencyInstaller Installer { get; }

    /// <summary>O relay de dispositivos corre no mesmo servidor da API. Derivado da URL da API.</summary>
    public string RelayHost { get; }
    public int RelayPort => 7443;
    public PostoAgent PostoAgent { get; }     // servidor-opcional no PC que partilha

    /// <summary>Service that gets the user's attention; a no-op implementation by default.</summary>
    public INotificationService Notifications { get; set; } = new NullNotificationService();
    public OperarBridge OperarBridge { get; }  // cliente-opcional no PC que opera (ligação reversa)

    public AppServices()
    {
        var apiEnv = Environment.GetEnvironmentVariable("PELNODEX_API");
        bool useFake = Environment.GetEnvironmentVariable("PELNODEX_FAKE") == "1";

        var apiUrl = string.IsNullOrWhiteSpace(apiEnv) ? DefaultApiUrl : apiEnv;
        Backend = useFake
            ? new FakeBackendClient()
            : new HttpBackendClient(apiUrl);
        Enumerator = new WmiUsbDeviceEnumerator();
        Server = new UsbipdWinServer();
        Client = new UsbIpWin2Client();

        RelayHost = Uri.TryCreate(apiUrl, UriKind.Absolute, out var u) ? u.Host : "usb-relay.example";
        PostoAgent = new PostoAgent(RelayHost, RelayPort);
        OperarBridge = new OperarBridge(RelayHost, RelayPort);
        Installer = new DependencyInstaller();
        Jobs = new JobsClient(apiUrl);
        Support = new SupportClient(apiUrl);
        Telemetry = new TelemetryClient(apiUrl);
        Updater = new UpdateService(apiUrl);
    }

    public JobsClient Jobs { get; }
    public SupportClient Support { get; }
    public TelemetryClient Telemetry { get; }
    public UpdateService Updater { get; }

    /// <summary>Re-runs USB/IP engine detection after the bundled server is installed.</summary>
    public void RedetectEngines()
    {
        Server = new UsbipdWinServer();
        Client = new UsbIpWin2Client();
    }
}

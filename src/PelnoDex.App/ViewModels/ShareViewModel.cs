/*
 * Drives the device sharing screen. It lists USB devices through the USB/IP server when available,
 * or else locally. It lets the user toggle sharing, install the server, generate a pairing code
 * and log out. The constructor starts an immediate refresh and a 4-second background refresh loop,
 * both tied to _cts. Leaving the screen or logging out cancels _cts. IsBusy gates the commands and
 * pauses background refreshes. After a server listing or a toggle, AnnounceAsync publishes the
 * shared devices and starts the agent once anything is shared.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

[SupportedOSPlatform("windows")]
public class ShareViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;
    /// <summary>
    /// Cancelled when leaving via Operate, Support or Logout, which ends the refresh loop and
    /// pending server listings.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private string _status;
    private bool _isBusy;
    private string? _pairingCode;

    public ObservableCollection<UsbDevice> Devices { get; } = new();

    public ShareViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;
        _status = services.Server.StatusText;
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => !IsBusy);
        // Enabled only when the command parameter is a UsbDevice and no operation holds IsBusy.
        ToggleShareCommand = new RelayCommand(p => ToggleShareAsync(p as UsbDevice), p => !IsBusy && p is UsbDevice);
        InstallServerCommand = new RelayCommand(InstallServerAsync, () => !IsBusy);
        // Cancelling before navigating stops this screen's background loop.
        OperateCommand = new RelayCommand(() => { _cts.Cancel(); _navigator.Navigate(new OperateViewModel(_services, _navigator)); });
        SupportCommand = new RelayCommand(() => { _cts.Cancel(); _navigator.NavigateToSupport(); });
        GenerateCodeCommand = new RelayCommand(GenerateCodeAsync, () => !IsBusy);
        // Order: stop both agents, clear the stored credentials, log out of the backend, then show
        // login.
        LogoutCommand = new RelayCommand(async () =>
        {
            _cts.Cancel();
            _services.PostoAgent.Stop();
            _services.OperarBridge.Stop();
            CredentialStore.Clear();
            await _services.Backend.LogoutAsync();
            _navigator.NavigateToLogin();
        });
        _ = RefreshAsync();
        _ = RefreshLoopAsync();
    }

    /// <summary>"Partilhar" só funciona com o USB/IP a bordo; sem ele pedimos a instalação.</summary>
    public bool ServerMissing => !_services.Server.IsAvailable;

    /// <summary>Atualiza a lista em segundo plano para refletir o estado de partilha de outros PCs.</summary>
    private async Task RefreshLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // The delay comes first, so the first background refresh follows the constructor's
            // refresh by 4 seconds.
            try { await Task.Delay(4000, _cts.Token); } catch { break; }
            if (_cts.IsCancellationRequested) break;
            // Skips a round while a user-started operation holds IsBusy.
            if (IsBusy) continue;
            await RefreshAsync(quiet: true);
        }
    }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only commands that depend on IsBusy alone are re-evaluated here.
            if (SetProperty(ref _isBusy, value))
            {
                (RefreshCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (InstallServerCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (GenerateCodeCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    public string UserEmail => _services.Backend.Current?.UserEmail ?? "";
    public string? LogoUrl => _services.Backend.Current?.LogoUrl;
    public bool HasLogo => !string.IsNullOrWhiteSpace(LogoUrl);
    public string LicenseSummary => _services.Backend.Current?.License?.Summary ?? "Sem licença ativa";
    /// <summary>
    /// Compared with true so that a missing session or license yields false.
    /// </summary>
    public bool HasActiveLicense => _services.Backend.Current?.License?.IsActive == true;
    public string? PairingCode { get => _pairingCode; private set { if (SetProperty(ref _pairingCode, value)) OnPropertyChanged(nameof(HasPairingCode)); } }
    public bool HasPairingCode => !string.IsNullOrWhiteSpace(PairingCode);

    public ICommand RefreshCommand { get; }
    public ICommand ToggleShareCommand { get; }
    public ICommand InstallServerCommand { get; }
    public ICommand OperateCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand GenerateCodeCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <param name="quiet">Auto-refresco: não liga linhas nem mensagens (evita pisca-pisca).</param>
    private async Task RefreshAsync(bool quiet = false)
    {
        // Quiet mode leaves both IsBusy and Status untouched.
        if (!quiet) IsBusy = true;
        try
        {
            if (_services.Server.IsAvailable)
            {
                Replace(await _services.Server.ListAsync(_cts.Token));
                // Announcing happens only on the server path, since only that listing carries
                // sharing state.
                await AnnounceAsync(); // mantém a disponibilidade do computador para o Operar, sempre fresca
                if (!quiet) Status = $"{Devices.Count} dispositivo(s). Servidor USB/IP ativo. Parte vão aparecendo partilhados na tua conta.";
            }
            else
            {
                Replace(await _services.Enumerator.ListLocalAsync());
                if (!quiet) Status = _services.Server.StatusText;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!quiet) Status = "Erro a listar dispositivos: " + ex.Message; }
        finally { if (!quiet) IsBusy = false; }
    }

    private async Task ToggleShareAsync(UsbDevice? device)
    {
        if (device == null) return;
        if (!_services.Server.IsAvailable) { Status = _services.Server.StatusText; return; }
        IsBusy = true;
        try
        {
            if (device.IsShared)
            {
                await _services.Server.UnshareAsync(device);
            }
            else
            {
                await _services.Server.ShareAsync(device);
                _services.Telemetry.Track("share_device", new { device = device.DisplayName });
            }
            await AnnounceAsync();
            // IsShared is read after the call, so the message reports whatever state the device
            // object holds by then.
            Status = device.IsShared
                ? $"A partilhar: {device.DisplayName} — visível na tua conta."
                : $"Partilha parada: {device.DisplayName}.";
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; await RefreshAsync(quiet: true); }
    }

    /// <summary>Emite o próprio código curto para alguém acoplar este PC.</summary>
    private async Task GenerateCodeAsync()
    {
        IsBusy = true;
        try
        {
            // Uses the current session's token, or an empty string when there is no session.
            _services.Jobs.SetToken(_services.Backend.Current?.Token ?? "");
            PairingCode = await _services.Jobs.GenerateCodeAsync();
        }
        catch (Exception ex)
        {
            // Clearing the code makes HasPairingCode false after a failure.
            PairingCode = null;
            Status = "Não consegui gerar o código: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Regista este computador + dispositivos partilhados no backend, em "Os Meus PCs" do Operar.</summary>
    private async Task AnnounceAsync()
    {
        try
        {
            var session = _services.Backend.Current;
            if (session is null) return;
            var shared = Devices.Where(d => d.IsShared).ToList();
            await _services.Backend.AnnounceAsync(Environment.MachineName, NetworkInfo.LocalIPv4(), shared);
            // The Running check keeps the agent from being started twice; this method never stops
            // it.
            if (shared.Count > 0 && !_services.PostoAgent.Running)
                _services.PostoAgent.Start(session.Token, Environment.MachineName); // começa a servir acoplamentos
        }
        catch { } // best-effort
    }

    /// <summary>Instala o componente de servidor (USB/IP) pedido ao utilizador. Quando acaba, deteta-o e
    /// atualiza o estado do ecrã.</summary>
    private async Task InstallServerAsync()
    {
        IsBusy = true;
        try
        {
            // Each installer progress report replaces Status; Progress<T> posts reports to the
            // context captured here.
            var progress = new Progress<string>(s => Status = s);
            bool ok = await _services.Installer.InstallServerAsync(progress);
            // Engines are re-detected and ServerMissing is re-notified whatever the result; the
            // list is reloaded only on success.
            _services.RedetectEngines();
            OnPropertyChanged(nameof(ServerMissing));
            if (ok) await RefreshAsync();
        }
        catch (Exception ex) { Status = "Erro na instalação: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private void Replace(IReadOnlyList<UsbDevice> list)
    {
        // Clears and re-adds, so views stay bound to the same collection instance.
        Devices.Clear();
        foreach (var d in list) Devices.Add(d);
    }
}

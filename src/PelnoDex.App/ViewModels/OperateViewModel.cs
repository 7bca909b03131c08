/*
 * Drives the operator screen, which lists USB devices shared by remote PCs and attaches or
 * detaches the selected one through the client service. Devices come either from the signed-in
 * account or from a direct search of a typed host. The constructor starts an account load and a
 * 5-second refresh loop; both stop when BackCommand cancels _cts, and BackCommand also cancels the
 * chat loop and stops the relay bridge before navigating away. A second flow runs a remote-access
 * job on the selected device's PC: StartJobAsync opens the job, ChatLoopAsync polls its messages,
 * and SendChatAsync and StopJobAsync act on the stored job id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows.Data;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

/// <summary>
/// Operate mode: PCs are reachable directly on the operator's network, devices are
/// attached as if they were plugged in locally.
/// </summary>
[SupportedOSPlatform("windows")]
public class OperateViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;
    /// <summary>
    /// Cancelled only by BackCommand, which ends RefreshLoopAsync and any account load that is in
    /// flight.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private UsbDevice? _selected;
    private string _status;
    private bool _isBusy;
    private string _host;
    /// <summary>
    /// Records whether the latest attach went through the local relay bridge, so that a later
    /// detach knows whether the bridge may be stopped.
    /// </summary>
    private bool _attachViaRelay;
    /// <summary>
    /// Set by SearchAsync. While it is true, the refresh loop skips reloading so the search results
    /// are not overwritten; only a non-quiet account load clears it.
    /// </summary>
    private bool _searchResults; // a lista mostra uma procura direta, não a conta

    // remote-access job
    private int? _jobId;
    /// <summary>
    /// Highest message id received for the current job. Each poll passes it so only newer messages
    /// come back, and it is reset to 0 when a job starts.
    /// </summary>
    private int _lastMsgId;
    /// <summary>
    /// A new source is created for each job. StopJobAsync and BackCommand cancel it.
    /// </summary>
    private CancellationTokenSource? _chatCts;
    private bool _isJobActive;
    private string? _jobTitle;
    private bool _lockScreen = true;
    private string _chatInput = "";

    public ObservableCollection<UsbDevice> Devices { get; } = new();
    public ObservableCollection<ChatMessage> JobMessages { get; } = new();

    public OperateViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;
        // If PELNODEX_HOST is unset, the host is empty, which keeps SearchCommand disabled until
        // the operator types one.
        _host = Environment.GetEnvironmentVariable("PELNODEX_HOST") ?? "";

        SearchCommand = new RelayCommand(SearchAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Host));
        LoadAccountCommand = new RelayCommand(() => LoadFromAccountAsync(), () => !IsBusy);
        ToggleAttachCommand = new RelayCommand(ToggleAttachAsync, () => Selected is not null && !IsBusy);
        InstallClientCommand = new RelayCommand(InstallClientAsync, () => !IsBusy);

        // A job needs a selected device with a HostName, because that HostName is the Posto the
        // job is started on.
        StartJobCommand = new RelayCommand(StartJobAsync, () => Selected?.HostName is not null && !IsJobActive && !IsBusy);
        StopJobCommand = new RelayCommand(StopJobAsync, () => IsJobActive);
        SendChatCommand = new RelayCommand(SendChatAsync, () => IsJobActive && !string.IsNullOrWhiteSpace(ChatInput));
        BackCommand = new RelayCommand(() => { _cts.Cancel(); _chatCts?.Cancel(); _services.OperarBridge.Stop(); _navigator.NavigateToRoleSelect(); });

        // Groups by the HostName property path, so devices from the same PC appear under one
        // header.
        DevicesView = CollectionViewSource.GetDefaultView(Devices);
        DevicesView.GroupDescriptions.Add(new PropertyGroupDescription("HostName"));

        // devices are listed automatically from the account; the operator just needs the client on this PC
        _status = _services.Client.IsAvailable
            ? "A procurar dispositivos partilhados na tua conta…"
            : _services.Client.StatusText;
        // Neither call is awaited, so both keep running after the constructor returns. The load
        // does nothing when there is no current backend session.
        LoadFromAccountAsync();
        RefreshLoopAsync();
    }

    /// <summary>Groups devices by PC for the UI.</summary>
    public ICollectionView DevicesView { get; }

    /// <summary>Host of a Posto on the network, to search directly.</summary>
    public string Host
    {
        get => _host;
        set { if (SetProperty(ref _host, value)) ((RelayCommand)SearchCommand).RaiseCanExecuteChanged(); }
    }

    public UsbDevice? Selected
    {
        get => _selected;
        // A new selection changes the attach label and can enable or disable the attach and job
        // commands.
        set { if (SetProperty(ref _selected, value)) { OnPropertyChanged(nameof(AttachButtonText)); ((RelayCommand)ToggleAttachCommand).RaiseCanExecuteChanged(); ((RelayCommand)StartJobCommand).RaiseCanExecuteChanged(); } }
    }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { ((RelayCommand)SearchCommand).RaiseCanExecuteChanged(); ((RelayCommand)LoadAccountCommand).RaiseCanExecuteChanged(); ((RelayCommand)ToggleAttachCommand).RaiseCanExecuteChanged(); ((RelayCommand)InstallClientCommand).RaiseCanExecuteChanged(); } }
    }

    /// <summary>
    /// Reads "Desligar" only when the selected device is currently attached; otherwise it reads
    /// "Ligar", including when nothing is selected.
    /// </summary>
    public string AttachButtonText => Selected?.IsShared == true ? "Desligar" : "Ligar";

    public bool ClientMissing => !_services.Client.IsAvailable;

    public ICommand SearchCommand { get; }
    public ICommand LoadAccountCommand { get; }
    public ICommand ToggleAttachCommand { get; }
    public ICommand InstallClientCommand { get; }
    public ICommand StartJobCommand { get; }
    public ICommand StopJobCommand { get; }
    public ICommand SendChatCommand { get; }
    public ICommand BackCommand { get; }

    /// <summary>True while a remote session is running.</summary>
    public bool IsJobActive
    {
        get => _isJobActive;
        private set { if (SetProperty(ref _isJobActive, value)) { ((RelayCommand)StartJobCommand).RaiseCanExecuteChanged(); ((RelayCommand)StopJobCommand).RaiseCanExecuteChanged(); ((RelayCommand)SendChatCommand).RaiseCanExecuteChanged(); } }
    }

    public string? JobTitle { get => _jobTitle; private set => SetProperty(ref _jobTitle, value); }

    /// <summary>Whether to show the lockout screen during the remote session (otherwise chat only).</summary>
    public bool LockScreen { get => _lockScreen; set => SetProperty(ref _lockScreen, value); }

    public string ChatInput
    {
        get => _chatInput;
        set { if (SetProperty(ref _chatInput, value)) ((RelayCommand)SendChatCommand).RaiseCanExecuteChanged(); }
    }

    private async Task StartJobAsync()
    {
        var posto = Selected?.HostName;
        if (posto is null) return;
        IsBusy = true;
        try
        {
            // Hands the session token to the jobs service before the request, or an empty string
            // when there is no session.
            _services.Jobs.SetToken(_services.Backend.Current?.Token ?? "");
            var job = await _services.Jobs.StartJobAsync(posto, LockScreen);
            _jobId = job.Id;
            // Resets the message cursor and clears the list, so the first poll of the new job
            // starts from id 0.
            _lastMsgId = 0;
            JobMessages.Clear();
            JobTitle = "Trabalho em " + (job.Label ?? job.Posto);
            IsJobActive = true;
            Status = LockScreen
                ? "Trabalho iniciado em " + (job.Label ?? job.Posto) + ". O cliente vê o ecrã de bloqueio."
                : "Trabalho iniciado em " + (job.Label ?? job.Posto) + ". O cliente vê apenas o chat (sem bloqueio).";
            _services.Telemetry.Track("job_start", new { posto, locked = LockScreen });
            _chatCts = new CancellationTokenSource();
            // The poll loop is started without awaiting it and runs until _chatCts is cancelled or
            // the job ends.
            _ = ChatLoopAsync(job.Id, _chatCts.Token);
        }
        catch (Exception ex)
        {
            Status = "Não consegui iniciar o trabalho: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task StopJobAsync()
    {
        if (_jobId is not { } id) return;
        try { await _services.Jobs.StopJobAsync(id); }
        catch (Exception ex) { Status = "Não consegui terminar o trabalho: " + ex.Message; return; }
        _chatCts?.Cancel();
        IsJobActive = false;
        _jobId = null;
        Status = "Trabalho terminado — o cliente foi desbloqueado.";
    }

    private async Task SendChatAsync()
    {
        if (_jobId is not { } id) return;
        var text = ChatInput.Trim();
        // The input box is cleared before sending. If the send fails, the trimmed text is put back
        // so the operator does not lose it.
        ChatInput = "";
        try { await _services.Jobs.SendMessageAsync(id, "tech", text); }
        catch (Exception ex) { ChatInput = text; Status = "Não consegui enviar a mensagem: " + ex.Message; }
    }

    /// <summary>Polls the job messages and detects the job being terminated by the client.</summary>
    private async Task ChatLoopAsync(int jobId, CancellationToken ct)
    {
        // The first poll returns the job's backlog from id 0, so notifications are suppressed for
        // that batch.
        var firstBatch = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (msgs, status) = await _services.Jobs.GetMessagesAsync(jobId, _lastMsgId, ct);
                // Math.Max keeps the cursor at the highest id even if messages arrive out of
                // order. For example, ids 3, 5 and 4 leave it at 5.
                foreach (var m in msgs) { JobMessages.Add(m); _lastMsgId = Math.Max(_lastMsgId, m.Id); }
                // new client message with the app in the background -> native notification
                if (!firstBatch && !_services.Notifications.AppIsActive)
                    foreach (var m in msgs)
                        if (m.Sender == "client") _services.Notifications.Notify("Mensagem do cliente", m.Body);
                firstBatch = false;
                // Status "ended" while the job is still marked active means the job was ended from
                // outside this screen, so the local state is cleared and polling stops.
                if (status == "ended" && IsJobActive) // the client terminated it
                {
                    IsJobActive = false;
                    _jobId = null;
                    break;
                }
            }
            catch { /* temporary network issue - try again */ }

            // Task.Delay throws when the token is cancelled, and that exception is what exits the
            // loop between polls.
            try { await Task.Delay(2000, ct); } catch { break; }
        }
    }

    /// <summary>
    /// Quiet mode, used by the refresh loop, leaves IsBusy, Status and _searchResults alone, so
    /// background refreshes do not disable buttons or overwrite messages.
    /// </summary>
    private async Task LoadFromAccountAsync(bool quiet = false)
    {
        if (_services.Backend.Current is null) return;
        if (!quiet) IsBusy = true;
        try
        {
            var usbs = await _services.Backend.ListAccountDevicesAsync(_cts.Token);
            // preserve the selection by PC+port (non-destructive refresh)
            var selKey = Selected switch { null => null, var s => $"{s.HostName}|{s.BusId}|{s.HardwareId}" };
            var attached = Devices.Where(d => d.IsShared).ToList(); // os ligados mantêm o estado e a porta
            Devices.Clear();
            // An attached device that the account still lists keeps its existing instance, so its
            // IsShared and AttachedPort survive the Clear. Devices that the account no longer
            // lists drop out, even if they are attached.
            foreach (var d in usbs) Devices.Add(attached.FirstOrDefault(a => $"{a.HostName}|{a.BusId}|{a.HardwareId}" == $"{d.HostName}|{d.BusId}|{d.HardwareId}") ?? d);
            if (!quiet) _searchResults = false;
            DevicesView.Refresh();
            if (selKey is not null)
                Selected = Devices.FirstOrDefault(d => $"{d.HostName}|{d.BusId}|{d.HardwareId}" == selKey);
            if (!quiet)
                Status = Devices.Count > 0
                    ? $"{Devices.Select(d => d.HostName).Distinct().Count()} PC(s), {Devices.Count} dispositivo(s). Escolhe um e carrega em Ligar ou Iniciar trabalho."
                    : "Nenhum PC a partilhar agora. No PC do cliente: abre o PelnoDex e liga-o à conta (ou partilha).";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!quiet) Status = "Não consegui obter os dispositivos da conta: " + ex.Message; }
        finally { if (!quiet) IsBusy = false; }
    }

    /// <summary>Keeps the list up to date: new PCs appear without clicking, disconnected ones disappear.</summary>
    private async Task RefreshLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A cancelled delay throws, and the catch ends the loop.
            try { await Task.Delay(5000, _cts.Token); } catch { break; }
            if (_cts.IsCancellationRequested) break;
            // Skips a cycle while another operation is running or while the list shows
            // direct-search results.
            if (IsBusy || _searchResults) continue;
            await LoadFromAccountAsync(quiet: true);
        }
    }

    private async Task SearchAsync()
    {
        if (!_services.Client.IsAvailable) { Status = _services.Client.StatusText; return; }
        IsBusy = true;
        try
        {
            var usbs = await _services.Client.ListRemoteAsync(Host.Trim());
            Devices.Clear();
            foreach (var d in usbs) Devices.Add(d);
            // Pauses the automatic account refresh until LoadAccountCommand reloads from the
            // account.
            _searchResults = true;
            Status = Devices.Count == 0
                ? Host + " não está a partilhar dispositivos (ou não é alcançável na porta 3240)."
                : $"{Devices.Count} dispositivo(s) partilhado(s) por {Host}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallClientAsync()
    {
        IsBusy = true;
        try
        {
            // Progress<string> posts each report back to the context it was created on, so
            // installer messages update Status on the UI thread.
            var progress = new Progress<string>(s => Status = s);
            await _services.Installer.InstallClientAsync(progress);
            // Re-detection lets Client.IsAvailable reflect the new install, and ClientMissing is
            // raised so the view re-reads it.
            _services.RedetectEngines();
            OnPropertyChanged(nameof(ClientMissing));
        }
        catch (Exception ex)
        {
            Status = "Erro na instalação: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleAttachAsync()
    {
        if (Selected is null) return;
        if (!_services.Client.IsAvailable) { Status = _services.Client.StatusText; return; }
        IsBusy = true;
        try
        {
            // Detaches when the device is marked attached and has a known port. Otherwise it
            // attaches.
            if (Selected.IsShared && Selected.AttachedPort is { } p)
            {
                await _services.Client.DetachAsync(p);
                // The bridge is stopped only if this attach used the relay and no other device is
                // still attached.
                if (_attachViaRelay && !Devices.Any(d => d.IsShared && d != Selected)) _services.OperarBridge.Stop(); // só sem outro ligado
                Selected.IsShared = false;
                Selected.AttachedPort = null;
                Status = "Desligado: " + Selected.DisplayName;
            }
            else
            {
                // without an active license, attaching devices is blocked
                var lic = _services.Backend.Current?.License;
                // The license is checked only when attaching, so detaching works without an active
                // license.
                if (lic is null || !lic.IsActive)
                {
                    Status = "Sem licença ativa. Ativa um plano (semanal, mensal ou anual) para ligar dispositivos.";
                    return;
                }

                // For devices from the account we use the normal protocol through
                // the relay (local proxy).
                int? tcpPort = null;
                string target;
                if (!string.IsNullOrWhiteSpace(Selected.HostName))
                {
                    var tok = _services.Backend.Current?.Token ?? "";
                    tcpPort = _services.OperarBridge.Start(tok, Selected.HostName!);
                    target = "127.0.0.1";
                    _attachViaRelay = true;
                }
                else
                {
                    // Devices without a HostName attach to whatever host is typed in the Host box.
                    target = Host.Trim();
                    if (string.IsNullOrWhiteSpace(target)) { Status = "Sem endereço do Posto. Procura na conta, ou escreve o IP."; return; }
                    _attachViaRelay = false;
                }
                var port = await _services.Client.AttachAsync(target, Selected, tcpPort);
                var via = _attachViaRelay ? "via relay" : target;
                Status = $"Ligado: {Selected.DisplayName} ({Selected.HostName ?? via}) na porta {port} — o Windows deteta-o como local.";
                _services.Telemetry.Track("attach_device", new { device = Selected.DisplayName, viaRelay = _attachViaRelay });
            }

            OnPropertyChanged(nameof(AttachButtonText));
        }
        catch (Exception ex)
        {
            // After a failed attach or detach, the bridge is stopped only when no device remains
            // attached.
            if (_services.OperarBridge.Running && Selected?.IsShared != true && !Devices.Any(d => d.IsShared)) _services.OperarBridge.Stop();
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/*
 * Shows the USB devices of this PC and of the other PCs on the account, lets the user share local
 * devices, attach remote ones through a local relay bridge, and run a remote job with a polled
 * chat. The constructor wires the commands, starts one full load and then a loop that reloads
 * quietly every four seconds. IsBusy gates most commands and re-raises their CanExecute on change.
 * Attachment state lives in _attached and is put back onto the freshly listed account devices on
 * each rebuild. _cts stops the refresh loop and list calls; _chatCts stops only the chat polling
 * of the current job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class HomeViewModel : ObservableObject
    {
        private readonly AppServices _services;
        private readonly INavigator _navigator;
        /// <summary>
        /// Cancelled on support or logout and never recreated, so once cancelled this instance
        /// stops refreshing and its list calls end with OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        // App-side state: remote device key → attached local port.
        private readonly Dictionary<string, int> _attached = new();

        private string _status;
        private bool _isBusy;
        private string _pairingCode;
        private bool _attachViaRelay;    // true when attached via the built-in relay
        private int? _jobId;             // active remote-operation job
        /// <summary>
        /// Highest message id seen in the current job; each poll asks only for messages after it,
        /// and a new job resets it to 0.
        /// </summary>
        private int _lastMsgId;
        /// <summary>
        /// Created for each job in StartJobAsync and cancelled by stop, support and logout to end
        /// ChatLoopAsync.
        /// </summary>
        private CancellationTokenSource _chatCts;
        private bool _isJobActive;
        private string _jobTitle;
        private string _chatInput = "";
        /// <summary>
        /// Sent to the server when a job starts; true makes the client see a lock screen, false
        /// only the chat.
        /// </summary>
        private bool _lockScreen = true;

        /// <summary>
        /// One group per host, updated in place by RebuildComputers so bound views keep each group
        /// and its expanded state.
        /// </summary>
        public ObservableCollection<ComputerGroup> Computers { get; } = new();

        public ObservableCollection<ChatMessage> JobMessages { get; } = new();

        public HomeViewModel(AppServices services, INavigator navigator)
        {
            _services = services;
            _navigator = navigator;

            // Share and attach need a UsbDevice parameter and an idle view model; starting a job
            // also needs no job already active.
            ToggleShareCommand = new RelayCommand(p => ToggleShareAsync(p as UsbDevice), p => !IsBusy && p is UsbDevice);
            ToggleAttachCommand = new RelayCommand(p => ToggleAttachAsync(p as UsbDevice), p => !IsBusy && p is UsbDevice);
            StartJobCommand = new RelayCommand(p => StartJobAsync(p as UsbDevice), p => !IsBusy && !IsJobActive && p is UsbDevice);
            StopJobCommand = new RelayCommand(() => StopJobAsync(), () => IsJobActive);
            SendChatCommand = new RelayCommand(() => SendChatAsync(), () => IsJobActive && !string.IsNullOrWhiteSpace(ChatInput));
            RefreshCommand = new RelayCommand(() => LoadAsync(false), () => !IsBusy);
            InstallCommand = new RelayCommand(InstallAsync, () => !IsBusy);
            GenerateCodeCommand = new RelayCommand(GenerateCodeAsync, () => !IsBusy);
            // Both loops are cancelled before leaving the screen so no background work keeps
            // running against this view model.
            SupportCommand = new RelayCommand(() => { _cts.Cancel(); _chatCts?.Cancel(); _navigator.NavigateToSupport(); });
            LogoutCommand = new RelayCommand(async () =>
            {
                // Loops are cancelled first so a pending refresh cannot announce again and restart
                // the posto agent after it is stopped below; credentials are cleared before the
                // backend logout and navigation.
                _cts.Cancel();
                _chatCts?.Cancel();
                _services.PostoAgent.Stop();
                _services.OperarBridge.Stop();
                CredentialStore.Clear();
                await _services.Backend.LogoutAsync();
                _navigator.NavigateToLogin();
            });

            _status = "A procurar computadores e dispositivos…";
            // Both are fire-and-forget; LoadAsync catches its own errors and the loop exits on
            // cancellation.
            _ = LoadAsync();
            _ = RefreshLoopAsync();
        }

        /// <summary>
        /// Not raised automatically; InstallAsync raises it after the engines are detected again.
        /// </summary>
        public bool EnginesMissing => !_services.Server.IsAvailable || !_services.Client.IsAvailable;

        public string Status { get => _status; private set => SetProperty(ref _status, value); }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Only a real change re-raises CanExecute, and only for the six commands whose
                // predicate reads IsBusy.
                if (SetProperty(ref _isBusy, value))
                    foreach (var c in new[] { ToggleShareCommand, ToggleAttachCommand, StartJobCommand, RefreshCommand, InstallCommand, GenerateCodeCommand })
                        (c as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string UserEmail => _services.Backend.Current?.UserEmail ?? "";
        public string LogoUrl => _services.Backend.Current?.LogoUrl;
        public bool HasLogo => !string.IsNullOrWhiteSpace(LogoUrl);
        public string LicenseSummary => _services.Backend.Current?.License?.Summary ?? "Sem licença ativa";
        public bool HasActiveLicense => _services.Backend.Current?.License?.IsActive == true;

        // ----- Pairing code -----
        public string PairingCode { get => _pairingCode; private set { if (SetProperty(ref _pairingCode, value)) OnPropertyChanged(nameof(HasPairingCode)); } }
        public bool HasPairingCode => !string.IsNullOrWhiteSpace(PairingCode);

        // ----- Remote job -----
        public bool IsJobActive
        {
            get => _isJobActive;
            private set
            {
                // Start, stop and send all read IsJobActive in CanExecute, so they are refreshed
                // together.
                if (SetProperty(ref _isJobActive, value))
                {
                    (StartJobCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (StopJobCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (SendChatCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string JobTitle { get => _jobTitle; private set => SetProperty(ref _jobTitle, value); }

        public bool LockScreen
        {
            get => _lockScreen;
            set => SetProperty(ref _lockScreen, value);
        }

        public string ChatInput
        {
            get => _chatInput;
            // Send is enabled only for non-blank input, so each edit re-evaluates it.
            set { if (SetProperty(ref _chatInput, value)) (SendChatCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        public ICommand ToggleShareCommand { get; }
        public ICommand ToggleAttachCommand { get; }
        public ICommand StartJobCommand { get; }
        public ICommand StopJobCommand { get; }
        public ICommand SendChatCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand InstallCommand { get; }
        public ICommand GenerateCodeCommand { get; }
        public ICommand SupportCommand { get; }
        public ICommand LogoutCommand { get; }

        // ----- Device discovery -----

        private async Task LoadAsync(bool quiet = false)
        {
            // Quiet mode, used by the refresh loop and after a share toggle, leaves IsBusy and
            // Status alone and swallows errors.
            if (!quiet) IsBusy = true;
            try
            {
                IReadOnlyList<UsbDevice> local;
                // The server engine reports which local devices are shared, so only then is this
                // PC's shared set announced; otherwise plain enumeration is used and nothing is
                // announced.
                if (_services.Server.IsAvailable)
                {
                    local = await _services.Server.ListAsync(_cts.Token);
                    await AnnounceAsync(local);   // keep this PC's shared set fresh in the account
                }
                else
                {
                    local = await _services.Enumerator.ListLocalAsync();
                }

                IReadOnlyList<UsbDevice> account = Array.Empty<UsbDevice>();
                if (_services.Backend.Current is not null)
                {
                    var all = await _services.Backend.ListAccountDevicesAsync(_cts.Token);
                    // This PC's devices come from the local list, so account entries whose host
                    // matches this machine name, ignoring case, are dropped to avoid a duplicate
                    // group.
                    account = all.Where(d =>
                        !string.Equals(d.HostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                RebuildComputers(local, account);

                if (!quiet)
                {
                    int remoteHosts = Computers.Count(c => !c.IsThisPc);
                    Status = remoteHosts == 0
                        ? "Os teus dispositivos estão aqui. Nenhum PC remoto a partilhar — liga outro PC à conta."
                        : $"{remoteHosts} PC(s) remoto(s) disponíveis. Expande um e escolhe o dispositivo.";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!quiet) Status = "Erro: " + ex.Message; }
            finally { if (!quiet) IsBusy = false; }
        }

        /// <summary>
        /// The account devices are freshly listed on each load, so their attached flag and port are
        /// reapplied from _attached by key before grouping.
        /// </summary>
        private void RebuildComputers(IReadOnlyList<UsbDevice> local, IReadOnlyList<UsbDevice> account)
        {
            // Restore app-side "shared/attached" flags from our registry.
            foreach (var d in account)
                if (_attached.TryGetValue(Key(d), out var port)) { d.IsShared = true; d.AttachedPort = port; }

            // This PC is always the first group, named after the machine, even when it has no
            // devices.
            var groups = new List<(string name, bool isThis, List<UsbDevice> devices)>
            {
                (Environment.MachineName, true, local.ToList())
            };
            // Devices with no host name are grouped under "PC".
            foreach (var g in account.GroupBy(d => d.HostName ?? "PC"))
                groups.Add((g.Key, false, g.ToList()));

            // Remove computers that are gone.
            for (int i = Computers.Count - 1; i >= 0; i--)
                if (!groups.Any(g => g.name == Computers[i].Name)) Computers.RemoveAt(i);

            // Groups are matched by name; new remote groups start expanded and this PC collapsed,
            // and every group's device list is cleared and refilled.
            foreach (var (name, isThis, devices) in groups)
            {
                var existing = Computers.FirstOrDefault(c => c.Name == name);
                if (existing is null)
                {
                    existing = new ComputerGroup { Name = name, IsThisPc = isThis, IsExpanded = !isThis };
                    Computers.Add(existing);
                }
                existing.Devices.Clear();
                foreach (var d in devices) existing.Devices.Add(d);
            }
        }

        private async Task RefreshLoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                // Cancelling _cts ends the delay with an exception, which ends the loop.
                try { await Task.Delay(4000, _cts.Token); }
                catch { break; }
                if (_cts.IsCancellationRequested) break;
                // Skipped while a user action is running so the quiet reload does not interleave
                // with it.
                if (!IsBusy) await LoadAsync(quiet: true);
            }
        }

        /// <summary>
        /// Errors are swallowed so a failed announce does not stop LoadAsync from listing the
        /// account devices.
        /// </summary>
        private async Task AnnounceAsync(IReadOnlyList<UsbDevice> local)
        {
            try
            {
                var session = _services.Backend.Current;
                if (session is null) return;
                var shared = local.Where(d => d.IsShared).ToList();
                // Only shared devices are announced, with this machine's name and local IPv4
                // address.
                await _services.Backend.AnnounceAsync(Environment.MachineName, NetworkInfo.LocalIPv4(), shared);

                // When something is shared, make sure the posto agent is running so
                // remote sessions can be opened on this PC.
                if (shared.Count > 0 && !_services.PostoAgent.Running)
                    _services.PostoAgent.Start(session.Token, Environment.MachineName);
            }
            catch { /* best effort */ }
        }

        // ----- Toggle share (this PC) -----

        private async Task ToggleShareAsync(UsbDevice device)
        {
            if (device is null) return;
            if (!_services.Server.IsAvailable) { Status = _services.Server.StatusText; return; }

            IsBusy = true;
            try
            {
                // Telemetry is recorded only when sharing starts.
                if (device.IsShared) await _services.Server.UnshareAsync(device);
                else { await _services.Server.ShareAsync(device); _services.Telemetry.Track("share_device", new { device = device.DisplayName }); }
                // The message is chosen from device.IsShared after the server call.
                Status = device.IsShared ? "A partilhar: " + device.DisplayName + "." : "Partilha parada: " + device.DisplayName + ".";
            }
            catch (Exception ex) { Status = ex.Message; }
            finally { IsBusy = false; await LoadAsync(quiet: true); }
        }

        // ----- Toggle attach (remote device) -----

        private async Task ToggleAttachAsync(UsbDevice device)
        {
            if (device is null) return;
            if (!_services.Client.IsAvailable) { Status = _services.Client.StatusText; return; }
            IsBusy = true;
            try
            {
                // Detach via the same transport the device was attached with.
                if (device.IsShared && device.AttachedPort is int port)
                {
                    await _services.Client.DetachAsync(port);
                    // The relay bridge stops only if every key in _attached is this device's, so
                    // other attachments keep their relay.
                    if (_attachViaRelay && _attached.Keys.All(k => k == Key(device))) _services.OperarBridge.Stop(); // só sem outro ligado
                    device.IsShared = false;
                    device.AttachedPort = null;
                    // Removing the key keeps the next rebuild from marking the device attached
                    // again.
                    _attached.Remove(Key(device));
                    Status = "Desligado: " + device.DisplayName + ".";
                    return;
                }

                // Attaching requires an active licence.
                var s = _services.Backend.Current;
                // Only attaching is licence-gated; detaching above works without a licence.
                if (s is null || s.License?.IsActive != true)
                { Status = "Sem licença ativa. Ativa um plano para ligar dispositivos."; return; }

                // Attach over the built-in relay through a local bridge port.
                var token = _services.Backend.Current?.Token ?? "";
                // The bridge listens on a local port that relays to the device's host; the client
                // engine connects to it at 127.0.0.1.
                int localPort = _services.OperarBridge.Start(token, device.HostName);
                _attachViaRelay = true;

                int clientPort = await _services.Client.AttachAsync("127.0.0.1", device, localPort);

                device.IsShared = true;
                device.AttachedPort = clientPort;
                // The client port is stored under the device key, so later rebuilds and the detach
                // use it.
                _attached[Key(device)] = clientPort;
                _services.Telemetry.Track("attach_device", new { device = device.DisplayName });
                Status = "Ligado: " + device.DisplayName + " — o Windows deteta-o como local.";
            }
            catch (Exception ex)
            {
                // On failure the bridge is stopped only when nothing is attached, so existing
                // attachments stay connected.
                if (_services.OperarBridge.Running && device?.IsShared != true && _attached.Count == 0) _services.OperarBridge.Stop();
                Status = ex.Message;
            }
            finally { IsBusy = false; }
        }

        // ----- Remote job (technician ↔ client) -----

        private async Task StartJobAsync(UsbDevice device)
        {
            // The device's host name identifies the PC where the job runs.
            var posto = device?.HostName;
            if (posto is null) return;
            IsBusy = true;
            try
            {
                // The jobs service gets the current session token before each call that needs it.
                _services.Jobs.SetToken(_services.Backend.Current?.Token ?? "");
                var job = await _services.Jobs.StartJobAsync(posto, LockScreen);
                // A new job starts with an empty message list and a cursor of 0, so the first poll
                // returns its whole history.
                _jobId = job.Id; _lastMsgId = 0;
                JobMessages.Clear();
                JobTitle = "Trabalho em " + (job.Label ?? job.Posto);
                IsJobActive = true;
                Status = LockScreen
                    ? "Trabalho iniciado — o cliente vê o ecrã de bloqueio."
                    : "Trabalho iniciado — o cliente vê só o chat.";
                _services.Telemetry.Track("job_start", new { posto, @lock = LockScreen });

                _chatCts = new CancellationTokenSource();
                _ = ChatLoopAsync(job.Id, _chatCts.Token);
            }
            catch (Exception ex) { Status = "Não consegui iniciar o trabalho: " + ex.Message; }
            finally { IsBusy = false; }
        }

        private async Task StopJobAsync()
        {
            // If the server call fails the method returns early, so the job stays active and
            // polling continues for a retry.
            if (_jobId is not int id) return;
            try { await _services.Jobs.StopJobAsync(id); }
            catch (Exception ex) { Status = "Não consegui terminar o trabalho: " + ex.Message; return; }
            _chatCts?.Cancel();
            IsJobActive = false;
            _jobId = null;
            Status = "Trabalho terminado — o cliente foi desbloqueado.";
        }

        private async Task SendChatAsync()
        {
            if (_jobId is not int id) return;
            var text = ChatInput.Trim();
            // Input is cleared before sending and restored on failure, so a failed message can be
            // sent again.
            ChatInput = "";
            try { await _services.Jobs.SendMessageAsync(id, "tech", text); }
            catch (Exception ex) { ChatInput = text; Status = "Não consegui enviar a mensagem: " + ex.Message; }
        }

        /// <summary>
        /// Polls every two seconds until cancelled or the server reports the job ended; poll errors
        /// are swallowed and retried after the delay.
        /// </summary>
        private async Task ChatLoopAsync(int jobId, CancellationToken ct)
        {
            bool firstBatch = true;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var (msgs, jobStatus) = await _services.Jobs.GetMessagesAsync(jobId, _lastMsgId, ct);
                    foreach (var m in msgs)
                    {
                        JobMessages.Add(m);
                        // Math.Max keeps the cursor at the highest id even if messages arrive out
                        // of order.
                        _lastMsgId = Math.Max(_lastMsgId, m.Id);
                    }
                    // Toast when the customer writes and the app is not active (skip history on first load)
                    if (!firstBatch && !_services.Notifications.AppIsActive)
                        foreach (var m in msgs)
                            if (m.Sender == "client") _services.Notifications.Notify("Mensagem do cliente", m.Body);
                    // The first batch is the job's history, so it raises no toasts.
                    firstBatch = false;

                    // An ended job seen while still active clears the job state here, which also
                    // disables stop and send.
                    if (jobStatus == "ended" && IsJobActive)
                    { IsJobActive = false; _jobId = null; break; }
                }
                catch { /* transient */ }
                try { await Task.Delay(2000, ct); } catch { break; }
            }
        }

        private async Task GenerateCodeAsync()
        {
            IsBusy = true;
            // Failure clears the code, which hides it through HasPairingCode.
            try { _services.Jobs.SetToken(_services.Backend.Current?.Token ?? ""); PairingCode = await _services.Jobs.GenerateCodeAsync(); }
            catch (Exception ex) { PairingCode = null; Status = "Não consegui gerar o código: " + ex.Message; }
            finally { IsBusy = false; }
        }

        private async Task InstallAsync()
        {
            IsBusy = true;
            try
            {
                var progress = new Progress<string>(s => Status = s);
                // Only the missing engines are installed, with each progress message shown as
                // Status.
                if (!_services.Server.IsAvailable) await _services.Installer.InstallServerAsync(progress);
                if (!_services.Client.IsAvailable) await _services.Installer.InstallClientAsync(progress);
                _services.RedetectEngines();
                OnPropertyChanged(nameof(EnginesMissing));
                // After detecting the engines again the full load runs so the lists use the new
                // engines.
                await LoadAsync();
            }
            catch (Exception ex) { Status = "Erro na instalação: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Identifies a device across reloads by host, bus id and hardware id; host "PC-A", bus
        /// "1-2", hardware "X" give "PC-A|1-2|X".
        /// </summary>
        private static string Key(UsbDevice d) => $"{d.HostName}|{d.BusId}|{d.HardwareId}";
    }
}

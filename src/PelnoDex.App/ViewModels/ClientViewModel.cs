/*
 * Runs the client side of a paired computer. The constructor loads stored client credentials.
 * Without them it goes to login. With them it sets the jobs token and starts two unawaited tasks.
 * StartupAsync announces this computer's devices and starts the agent. PollLoopAsync checks for an
 * active job every 2 seconds and fetches its chat messages incrementally. The per-job state
 * (_jobId, _lastMsgId, _chatFirstBatch) is reset whenever a new job id appears. IsWorking and
 * LockEnabled drive ShowLock, which opens or closes the lock window. Unpair cancels _cts, which
 * ends the loop and any in-flight calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;
using PelnoDex.App.Views;

namespace PelnoDex.App.ViewModels;

[SupportedOSPlatform("windows")]
public class ClientViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;
    /// <summary>
    /// Cancelled only by Unpair; it breaks the poll loop's delay and is passed to every job and
    /// message call.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private string _token = "";
    private string _computer = "";
    /// <summary>
    /// Null means no active job. It gates SendCommand and is compared with each polled job id to
    /// detect a new job.
    /// </summary>
    private int? _jobId;
    /// <summary>
    /// Highest message id seen for the current job, passed to GetMessagesAsync; reset to 0 when a
    /// new job starts.
    /// </summary>
    private int _lastMsgId;
    private bool _isWorking;
    /// <summary>
    /// True until the first message batch of a job has been processed, so that history loaded on
    /// joining triggers no notifications.
    /// </summary>
    private bool _chatFirstBatch = true;
    private string _status = "";
    private bool _lockEnabled = true; // recebido do servidor (job.lock)
    private string? _lockMessage;     // recebido do servidor (job.lockMessage)
    private string? _wallpaperUrl;    // recebido do servidor (job.lockWallpaperUrl)
    /// <summary>
    /// The open lock window or null; only SyncLockWindow creates, closes and clears it.
    /// </summary>
    private LockWindow? _lockWindow;

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    public ClientViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;
        // Enabled only with an active job and non-blank input; re-evaluated from the ChatInput
        // setter, on job start and in EndJob.
        SendCommand = new RelayCommand(SendAsync, () => _jobId is not null && !string.IsNullOrWhiteSpace(ChatInput));
        UnpairCommand = new RelayCommand(Unpair);

        // The else branch runs when no stored client credentials are returned.
        if (CredentialStore.LoadClient() is var (token, computer))
        {
            _token = token; _computer = computer;
            _services.Jobs.SetToken(_token);
            // Both tasks are fire-and-forget; each catches its own exceptions, so neither fault
            // reaches the constructor.
            _ = StartupAsync();
            _ = PollLoopAsync();
        }
        else _navigator.NavigateToLogin();
    }

    public string ComputerName            => _computer;
    /// <summary>
    /// SetProperty returns false for an unchanged value, so repeated sets neither re-notify nor
    /// re-sync the lock window.
    /// </summary>
    public bool IsWorking                 { get => _isWorking; private set { if (SetProperty(ref _isWorking, value)) { OnPropertyChanged(nameof(ShowLock)); OnPropertyChanged(nameof(ShowChatOnly)); SyncLockWindow(); } } }
    // LockEnabled é definido pelo servidor; ao mudar, notifica ShowLock/ShowChatOnly.
    public bool LockEnabled               { get => _lockEnabled; private set { if (SetProperty(ref _lockEnabled, value)) { OnPropertyChanged(nameof(ShowLock)); OnPropertyChanged(nameof(ShowChatOnly)); SyncLockWindow(); } } }

    /// <summary>
    /// Gere o ciclo de vida da janela de bloqueio: cria+mostra quando o ecrã de bloqueio deve estar
    /// visível (trabalho activo + lock activo), fecha quando deixa de estar. Chamadas repetidas com
    /// o mesmo estado não criam nova janela (_lockWindow guarda a identidade da janela aberta).
    /// </summary>
    private void SyncLockWindow()
    {
        var app = System.Windows.Application.Current;
        // With no running WPF Application there is no dispatcher, so nothing is done.
        if (app is null) return;
        // Aplica na UI thread.
        app.Dispatcher.Invoke(() =>
        {
            if (ShowLock)
            {
                if (_lockWindow is null)
                {
                    // DataContext aqui = o próprio ClientViewModel, para a janela de bloqueio
                    // usar as mesmas propriedades.
                    _lockWindow = new LockWindow
                    {
                        DataContext = this,
                    };
                    _lockWindow.Show();
                }
                // Runs on every sync while locked, so an already open window is brought to the
                // front again.
                _lockWindow.Activate();
            }
            else if (_lockWindow is not null)
            {
                _lockWindow.AllowClose();
                _lockWindow.Close();
                // Clearing the reference makes the next locked state create a new window instead
                // of reusing the closed one.
                _lockWindow = null;
            }
        });
    }
    // Com lock activo, só o ecrã bloqueado aparece. Sem lock, só o chat compacto aparece.
    public bool ShowLock                  => IsWorking && LockEnabled;
    /// <summary>
    /// Example: IsWorking true with LockEnabled false gives ShowChatOnly true and ShowLock false;
    /// IsWorking false makes both false.
    /// </summary>
    public bool ShowChatOnly              => IsWorking && !LockEnabled;
    private string _clientDisplayName = "";
    public string ClientDisplayName       { get => _clientDisplayName; private set => SetProperty(ref _clientDisplayName, value); }
    public string? LockMessage            { get => _lockMessage; private set => SetProperty(ref _lockMessage, value); }
    public string? WallpaperUrl           { get => _wallpaperUrl; private set => SetProperty(ref _wallpaperUrl, value); }
    public string Status                  { get => _status; private set => SetProperty(ref _status, value); }

    private string _chatInput = "";
    /// <summary>
    /// Raising CanExecuteChanged here makes the send button follow blank versus non-blank text.
    /// </summary>
    public string ChatInput               { get => _chatInput; set { if (SetProperty(ref _chatInput, value)) ((RelayCommand)SendCommand).RaiseCanExecuteChanged(); } }

    public ICommand SendCommand { get; }
    public ICommand UnpairCommand { get; }

    private async Task StartupAsync()
    {
        try
        {
            IReadOnlyList<UsbDevice> devices;
            // With the USB/IP server, every unshared device is shared one by one. A failed share
            // is ignored, so one device cannot stop the rest. The list announced is the one
            // fetched before sharing.
            if (_services.Server.IsAvailable)
            {
                var list = await _services.Server.ListAsync();
                foreach (var d in list.Where(d => !d.IsShared))
                {
                    try { await _services.Server.ShareAsync(d); } catch { }
                }
                devices = list;
            }
            else
            {
                // servidor indisponível — anuncia os locais em vez disso (nunca mata o início)
                devices = await _services.Enumerator.ListLocalAsync();
            }
            await _services.Jobs.AnnounceAsync(_computer, NetworkInfo.LocalIPv4(), devices);
            _services.PostoAgent.Start(_token, _computer);
            Status = $"Ligado como «{_computer}». À espera que o técnico inicie um trabalho.";
        }
        catch (Exception ex)
        {
            Status = $"Ligado, mas houve um aviso: {ex.Message}";
            // The agent is also started on the error path, so a failed listing or announce still
            // leaves this computer reachable.
            _services.PostoAgent.Start(_token, _computer);
        }
    }

    private async Task PollLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var job = await _services.Jobs.GetActiveJobAsync(_computer, _cts.Token);
                if (job is not null)
                {
                    // A different id, including the first job after none, resets the cursor and
                    // the first-batch flag and clears the chat.
                    if (_jobId != job.Id)
                    {
                        _jobId = job.Id; _lastMsgId = 0; _chatFirstBatch = true; Messages.Clear();
                        // Falls back to the computer name when the job carries a blank client
                        // name.
                        ClientDisplayName = string.IsNullOrWhiteSpace(job.ClientName) ? _computer : job.ClientName;
                        // Configuração de bloqueio definida pelo técnico para o trabalho.
                        LockMessage = job.LockMessage;
                        WallpaperUrl = job.LockWallpaperUrl;
                        // LockEnabled is set before IsWorking. When IsWorking turns true, ShowLock
                        // already reflects this job's setting, so a chat-only job never briefly
                        // opens the lock window.
                        LockEnabled = job.Lock;
                        IsWorking = true;
                        ((RelayCommand)SendCommand).RaiseCanExecuteChanged();
                    }
                    var (msgs, jobStatus) = await _services.Jobs.GetMessagesAsync(job.Id, _lastMsgId, _cts.Token);
                    foreach (var m in msgs)
                    {
                        Messages.Add(m);
                        // Math.Max keeps the cursor at the highest id even if a batch is
                        // unordered: ids 5, 7, 6 leave 7.
                        _lastMsgId = Math.Max(_lastMsgId, m.Id);
                    }
                    // não notifica o histórico do primeiro lote — só mensagens ao vivo
                    if (!_chatFirstBatch && !_services.Notifications.AppIsActive)
                    {
                        // Notifies only messages from "tech", and only while the app is not
                        // active.
                        foreach (var m in msgs)
                            if (m.Sender == "tech")
                                _services.Notifications.Notify("Mensagem do técnico", m.Body);
                    }
                    _chatFirstBatch = false;
                    // The final batch is shown before the job is ended.
                    if (jobStatus == "ended") EndJob();
                }
                else if (IsWorking)
                {
                    // The server reports no job while one is still shown, so the job is treated as
                    // over.
                    EndJob();
                }
            }
            catch { }
            // Cancellation makes the delay throw, and the break exits the loop.
            try { await Task.Delay(2000, _cts.Token); } catch { break; }
        }
    }

    private void EndJob()
    {
        // Setting IsWorking to false closes the lock window via SyncLockWindow. Messages stay
        // until the next job clears them.
        IsWorking = false;
        _jobId = null;
        ((RelayCommand)SendCommand).RaiseCanExecuteChanged();
    }

    private async Task SendAsync()
    {
        // The id is captured so that the send targets the job active when it was pressed.
        if (_jobId is not { } id) return;
        var text = ChatInput.Trim();
        // Input is cleared before sending and restored on failure, so the user can retry the same
        // text.
        ChatInput = "";
        try { await _services.Jobs.SendMessageAsync(id, "client", text, _cts.Token); }
        catch (Exception ex) { ChatInput = text; Status = "Não consegui enviar a mensagem: " + ex.Message; }
    }

    private void Unpair()
    {
        // Cancelling first stops the poll loop before the agent and the stored credentials are
        // cleared; IsWorking false closes the lock window.
        _cts.Cancel();
        IsWorking = false;
        _services.PostoAgent.Stop();
        CredentialStore.ClearClient();
        _navigator.NavigateToLogin();
    }
}

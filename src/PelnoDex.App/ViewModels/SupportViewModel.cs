/*
 * Drives the support screen. It fetches the ticket list through the support client and loads the
 * conversation of whichever ticket is selected. It also creates tickets and posts replies. IsBusy
 * gates the refresh, create and reply commands while a request runs, and a counter discards
 * conversations from selections that have since changed.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

/// <summary>Ecrã "Suporte" no estilo email: lista de tickets + conversa do ticket selecionado.</summary>
[SupportedOSPlatform("windows")]
public class SupportViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;
    private TicketSummary? _selected;
    private string? _status;
    private bool _isBusy;
    private string _newSubject = "";
    private string _newBody = "";
    private string _replyInput = "";
    /// <summary>
    /// Each LoadMessagesAsync call increments this. Only the call whose number still matches when
    /// its messages arrive may fill Messages.
    /// </summary>
    private int _messagesLoad; // só o último pedido de mensagens enche a conversa

    public ObservableCollection<TicketSummary> Tickets { get; } = new();
    public ObservableCollection<TicketMessageDto> Messages { get; } = new();

    public SupportViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;
        RefreshCommand = new RelayCommand(LoadAsync, () => !IsBusy);
        CreateCommand = new RelayCommand(CreateAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(NewSubject) && !string.IsNullOrWhiteSpace(NewBody));
        ReplyCommand = new RelayCommand(ReplyAsync, () => !IsBusy && Selected is not null && !string.IsNullOrWhiteSpace(ReplyInput));
        BackCommand = new RelayCommand(() => _navigator.NavigateToRoleSelect());
        // The initial load is not awaited. LoadAsync catches its own errors into Status.
        _ = LoadAsync();
    }

    public TicketSummary? Selected
    {
        get => _selected;
        // Changing the selection re-evaluates ReplyCommand, updates HasSelection and starts
        // loading that ticket's messages.
        set { if (SetProperty(ref _selected, value)) { (ReplyCommand as RelayCommand)?.RaiseCanExecuteChanged(); OnPropertyChanged(nameof(HasSelection)); _ = LoadMessagesAsync(); } }
    }
    public bool HasSelection => Selected is not null;
    public string? Status { get => _status; private set => SetProperty(ref _status, value); }

    public string NewSubject { get => _newSubject; set { if (SetProperty(ref _newSubject, value)) (CreateCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    public string NewBody { get => _newBody; set { if (SetProperty(ref _newBody, value)) (CreateCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    public string ReplyInput { get => _replyInput; set { if (SetProperty(ref _replyInput, value)) (ReplyCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// Toggling busy re-evaluates the three network commands. BackCommand has no CanExecute and
    /// stays available.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) { (RefreshCommand as RelayCommand)?.RaiseCanExecuteChanged(); (CreateCommand as RelayCommand)?.RaiseCanExecuteChanged(); (ReplyCommand as RelayCommand)?.RaiseCanExecuteChanged(); } } }

    public ICommand RefreshCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand ReplyCommand { get; }
    public ICommand BackCommand { get; }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var list = await _services.Support.ListAsync();
            Tickets.Clear();
            foreach (var t in list) Tickets.Add(t);
            // Null clears any earlier error text once a load succeeds with tickets.
            Status = Tickets.Count == 0 ? "Sem tickets. Crie um se precisar de ajuda." : null;
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadMessagesAsync()
    {
        // For example, selecting A takes number 1, and selecting B then takes number 2. When A's
        // messages return, 1 no longer equals 2, so they are skipped.
        var load = ++_messagesLoad;
        // Clearing happens before the null check, so deselecting empties the conversation.
        Messages.Clear();
        if (Selected is null) return;
        try { foreach (var m in await _services.Support.MessagesAsync(Selected.Id)) if (load == _messagesLoad) Messages.Add(m); }
        catch (Exception ex) { Status = ex.Message; }
    }

    private async Task CreateAsync()
    {
        IsBusy = true;
        try
        {
            var id = await _services.Support.CreateAsync(NewSubject.Trim(), NewBody.Trim());
            NewSubject = ""; NewBody = "";
            await LoadAsync();
            // Finds the new ticket by the returned id in the reloaded list. If it is absent,
            // Selected becomes null and the conversation is cleared.
            Selected = Tickets.FirstOrDefault(t => t.Id == id);
            _services.Telemetry.Track("ticket_created");
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task ReplyAsync()
    {
        if (Selected is null) return;
        var text = ReplyInput.Trim();
        // The input is cleared before sending and restored in the catch, so a failed reply keeps
        // the typed text.
        ReplyInput = "";
        IsBusy = true;
        try
        {
            await _services.Support.ReplyAsync(Selected.Id, text);
            // Reloads the conversation so the posted reply appears.
            await LoadMessagesAsync();
        }
        catch (Exception ex) { ReplyInput = text; Status = ex.Message; }
        finally { IsBusy = false; }
    }
}

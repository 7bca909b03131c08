/*
 * Runs the screen where this machine is paired by typing a code. The pair command sends the code
 * and the machine name to the job service's claim call. It then saves the returned token locally,
 * gives it to the job service and moves to the client screen. Any exception shows its message in
 * Error. Back returns to login.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

[SupportedOSPlatform("windows")]
public class ClientPairingViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;

    public ClientPairingViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;
        // Pairing is enabled only when no claim is running and Code has non-blank text; the Code
        // and IsBusy setters re-query this.
        PairCommand = new RelayCommand(PairAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Code));
        BackCommand = new RelayCommand(() => _navigator.NavigateToLogin());
    }

    public string ComputerName => Environment.MachineName;

    private string _code = "";
    public string Code   { get => _code; set { if (SetProperty(ref _code, value)) ((RelayCommand)PairCommand).RaiseCanExecuteChanged(); } }

    private string? _error;
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }

    private bool _isBusy;
    public bool IsBusy   { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) ((RelayCommand)PairCommand).RaiseCanExecuteChanged(); } }

    public ICommand PairCommand { get; }
    public ICommand BackCommand { get; }

    private async Task PairAsync()
    {
        Error = null;
        IsBusy = true;
        try
        {
            // The code is trimmed and upper-cased, so " ab12 " is sent as "AB12".
            var res = await _services.Jobs.ClaimAsync(Code.Trim().ToUpperInvariant(), Environment.MachineName);
            // If saving throws, SetToken and navigation are skipped and the message shows in
            // Error.
            CredentialStore.SaveClient(res.Token, Environment.MachineName);
            _services.Jobs.SetToken(res.Token);
            _navigator.NavigateToClient();
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }
}

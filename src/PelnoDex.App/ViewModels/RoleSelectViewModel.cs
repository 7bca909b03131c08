/*
 * Backs the post-login hub page, which opens the share, operate or support screens, generates a
 * pairing code through the jobs service and logs out. Its read-only properties read the current
 * backend session each time they are read and fall back to empty or default values when there is
 * no session.
 */
using System.Runtime.Versioning;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

/// <summary>Post-login page: the same app handles both sides — this Posto and the operator's device.</summary>
[SupportedOSPlatform("windows")]
public class RoleSelectViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly INavigator _navigator;
    private string? _pairingCode;
    private bool _isBusy;

    public RoleSelectViewModel(AppServices services, INavigator navigator)
    {
        _services = services;
        _navigator = navigator;

        ShareCommand = new RelayCommand(() => _navigator.Navigate(new ShareViewModel(_services, _navigator)));
        // Each navigation builds a new view model. The OperateViewModel constructor starts its
        // account load and refresh loop immediately.
        OperateCommand = new RelayCommand(() => _navigator.Navigate(new OperateViewModel(_services, _navigator)));
        GenerateCodeCommand = new RelayCommand(GenerateCodeAsync, () => !IsBusy);
        SupportCommand = new RelayCommand(() => _navigator.NavigateToSupport());
        // Logout first stops the Posto agent and the relay bridge, then clears stored credentials,
        // and only then awaits the backend logout before returning to the login page.
        LogoutCommand = new RelayCommand(async () =>
        {
            _services.PostoAgent.Stop();
            _services.OperarBridge.Stop();
            CredentialStore.Clear();
            await _services.Backend.LogoutAsync();
            _navigator.NavigateToLogin();
        });
    }

    /// <summary>User's e-mail shown in the toolbar.</summary>
    public string UserEmail => _services.Backend.Current?.UserEmail ?? "";

    public string? PairingCode
    {
        get => _pairingCode;
        // HasPairingCode is derived from this value, so it is raised together with it.
        private set { if (SetProperty(ref _pairingCode, value)) OnPropertyChanged(nameof(HasPairingCode)); }
    }

    public bool HasPairingCode => !string.IsNullOrWhiteSpace(PairingCode);

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    public string? LogoUrl => _services.Backend.Current?.LogoUrl;
    public bool HasLogo => !string.IsNullOrWhiteSpace(LogoUrl);

    /// <summary>Active plan ("Mensal, até DD/MM/AAAA") or "Sem licença ativa".</summary>
    public string LicenseSummary => _services.Backend.Current?.License?.Summary ?? "Sem licença ativa";
    /// <summary>
    /// False when there is no session or no license.
    /// </summary>
    public bool HasActiveLicense => _services.Backend.Current?.License?.IsActive ?? false;

    public ICommand ShareCommand { get; }
    public ICommand OperateCommand { get; }
    public ICommand GenerateCodeCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand LogoutCommand { get; }

    private async Task GenerateCodeAsync()
    {
        IsBusy = true;
        try
        {
            // set the token first, otherwise the request fails and no code is shown
            _services.Jobs.SetToken(_services.Backend.Current?.Token ?? "");
            PairingCode = await _services.Jobs.GenerateCodeAsync();
        }
        catch
        {
            // Any failure clears the code, so HasPairingCode turns false and no stale code is
            // shown.
            PairingCode = null;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

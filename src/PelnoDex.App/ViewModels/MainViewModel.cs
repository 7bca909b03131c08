using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels;

/// <summary>
/// Root view-model: hosts the currently displayed page and handles navigation between pages.
/// </summary>
[SupportedOSPlatform("windows")]
public class MainViewModel : ObservableObject, INavigator
{
    private readonly AppServices _services;
    private ObservableObject _current;

    public MainViewModel(AppServices services)
    {
        _services = services;

        // if already logged in, resume straight to the home page
        NavigateToLogin();
        TryResumeAsync();
        CheckUpdatesAsync();
    }

    private bool _loginTracked;

    /// <summary>
    /// Injects the session token into the background clients (job channel + support chat)
    /// once the user has logged in.
    /// </summary>
    private void SyncTokens(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        _services.Jobs.SetToken(token);
        _services.Support.SetToken(token);
        _services.Telemetry.SetToken(token);
        if (!_loginTracked)
        {
            _loginTracked = true;
            _services.Telemetry.Track("login");
        }
    }

    /// <summary>Checks for a newer version and offers to update.</summary>
    private async Task CheckUpdatesAsync()
    {
        var info = await _services.Updater.CheckAsync();
        if (info is null) return;

        // back on the UI thread for the dialog
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            var go = info.Mandatory || MessageBox.Show(
                $"Está disponível a versão {info.Version}.\n\n{info.Notes}\n\nAtualizar agora?",
                "Atualização PelnoDex", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes;

            if (go && await _services.Updater.DownloadAndApplyAsync(info.Url))
            {
                _services.Notifications.AllowExit();
                Application.Current.Shutdown();
            }
        });
    }

    private async Task TryResumeAsync()
    {
        // client install — resume the client session
        if (CredentialStore.LoadClient() is { } client)
        {
            _services.Jobs.SetToken(client.token);
            _services.Telemetry.SetToken(client.token);
            NavigateToClient();
            return;
        }

        var token = CredentialStore.Load();
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            await _services.Backend.ResumeAsync(token);
            SyncTokens(token);
            NavigateToRoleSelect();
        }
        catch (InvalidOperationException)
        {
            CredentialStore.Clear(); // token no longer valid
        }
        catch { /* offline: keep the token for the next start */ }
    }

    /// <summary>The currently displayed page.</summary>
    public ObservableObject Current
    {
        get => _current;
        private set => SetProperty(ref _current, value);
    }

    /// <inheritdoc />
    public void Navigate(ObservableObject viewModel) => Current = viewModel;

    /// <inheritdoc />
    public void NavigateToLogin() => Current = new LoginViewModel(_services, this);

    /// <inheritdoc />
    public void NavigateToRoleSelect() { SyncTokens(_services.Backend.Current?.Token); Current = new HomeViewModel(_services, this); }

    /// <inheritdoc />
    public void NavigateToSupport() => Current = new SupportViewModel(_services, this);

    /// <summary>Role forcing — kept for compatibility; home shows both actions.</summary>
    public void ShowShare()   => NavigateToRoleSelect();
    public void ShowOperate() => NavigateToRoleSelect();

    /// <inheritdoc />
    public void NavigateToClientPairing() => Current = new ClientPairingViewModel(_services, this);

    /// <inheritdoc />
    public void NavigateToClient() => Current = new ClientViewModel(_services, this);
}

/*
 * Drives a sign-in screen that switches between logging in and creating an account. It sends the
 * entered fields to the backend and, on success, stores the returned token and moves to role
 * selection. A mode flag picks the title and button texts, and a busy flag blocks resubmission
 * while a request runs. Any failure is shown through Error as the exception's message.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PelnoDex.App.Mvvm;
using PelnoDex.App.Services;

namespace PelnoDex.App.ViewModels
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class LoginViewModel : ObservableObject
    {
        private readonly AppServices _services;
        private readonly INavigator _navigator;
        private string _error;
        private bool _isBusy;
        private bool _isRegistering;
        private string _name = "";
        private string _email = "";
        private string _password = "";

        public LoginViewModel(AppServices services, INavigator navigator)
        {
            _services = services;
            _navigator = navigator;

            // Submit can run only while IsBusy is false; the IsBusy setter raises
            // CanExecuteChanged so bound buttons update.
            SubmitCommand = new RelayCommand(SubmitAsync, () => !IsBusy);
            // Switching mode also clears any error left over from the other mode.
            ToggleModeCommand = new RelayCommand(() => { IsRegistering = !IsRegistering; Error = null; });
            ClientModeCommand = new RelayCommand(() => _navigator.NavigateToClientPairing());
        }

        public ICommand ClientModeCommand { get; }

        public bool IsRegistering
        {
            get => _isRegistering;
            // Title, SubmitText and ToggleText all derive from this flag, so they are re-announced
            // only when the value really changes.
            private set { if (SetProperty(ref _isRegistering, value)) { OnPropertyChanged(nameof(SubmitText)); OnPropertyChanged(nameof(ToggleText)); OnPropertyChanged(nameof(Title)); } }
        }

        public string Title => IsRegistering ? "Criar conta" : "PelnoDex";
        public string SubmitText => IsRegistering ? "Criar conta" : "Entrar";
        public string ToggleText => IsRegistering ? "Já tenho conta — entrar" : "Criar uma conta nova";

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }

        public string Error { get => _error; private set => SetProperty(ref _error, value); }

        public bool IsBusy
        {
            get => _isBusy;
            private set { if (SetProperty(ref _isBusy, value)) (SubmitCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        public ICommand SubmitCommand { get; }
        public ICommand ToggleModeCommand { get; }

        private async Task SubmitAsync()
        {
            Error = null;
            IsBusy = true;
            try
            {
                // Only registration sends Name; login ignores it even if it is filled in.
                var session = IsRegistering
                    ? await _services.Backend.RegisterAsync(Name, Email, Password)
                    : await _services.Backend.LoginAsync(Email, Password);

                // If saving throws, navigation is skipped and the message lands in Error.
                CredentialStore.Save(session.Token);
                _navigator.NavigateToRoleSelect();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the submit command is always re-enabled
                // afterwards.
                IsBusy = false;
            }
        }
    }
}

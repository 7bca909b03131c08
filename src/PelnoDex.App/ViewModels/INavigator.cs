/*
 * Switches the shown view model, either to a given one or to fixed screens.
 */
using PelnoDex.App.Mvvm;

namespace PelnoDex.App.ViewModels;

public interface INavigator
{
    void Navigate(ObservableObject viewModel);
    void NavigateToRoleSelect();
    void NavigateToLogin();
    void NavigateToClientPairing();
    void NavigateToClient();
    void NavigateToSupport();
}

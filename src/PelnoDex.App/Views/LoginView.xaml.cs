/*
 * Copies the PasswordBox text into the login view model on each change, because
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.LoginViewModel vm && sender is PasswordBox pb)
        {
            vm.Password = pb.Password;
        }
    }
}

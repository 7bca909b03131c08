/*
 * Code-behind for the client view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class ClientView : UserControl
{
    public ClientView() => InitializeComponent();
}

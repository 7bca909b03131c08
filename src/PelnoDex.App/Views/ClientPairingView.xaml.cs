/*
 * Code-behind for the client pairing view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class ClientPairingView : UserControl
{
    public ClientPairingView() => InitializeComponent();
}

/*
 * Code-behind for the home view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}

/*
 * Code-behind for the role selection view; it only loads the XAML.
 */
using System.Windows.Controls;
using PelnoDex.App.ViewModels;

namespace PelnoDex.App.Views;

public partial class RoleSelectView : UserControl
{
    public RoleSelectView() => InitializeComponent();
}

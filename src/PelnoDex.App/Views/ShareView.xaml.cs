/*
 * Code-behind for the share view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class ShareView : UserControl
{
    public ShareView() => InitializeComponent();
}

/*
 * Code-behind for the operate view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class OperateView : UserControl
{
    public OperateView() => InitializeComponent();
}

/*
 * Code-behind for the support view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PelnoDex.App.Views;

public partial class SupportView : UserControl
{
    public SupportView() => InitializeComponent();
}

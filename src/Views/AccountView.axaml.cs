/*
 * Code-behind of the account page; it only loads the XAML.
 */
using Avalonia.Controls;

namespace DravaTix.Desktop.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind of the email verification page; it only loads the XAML.
 */
using Avalonia.Controls;

namespace DravaTix.Desktop.Views.Pages.Account;

public partial class VerifyEmailView : UserControl
{
    public VerifyEmailView()
    {
        InitializeComponent();
    }
}

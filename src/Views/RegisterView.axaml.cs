/*
 * Code-behind of the register page; it only loads the XAML.
 */
using Avalonia.Controls;

namespace DravaTix.Desktop.Views;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind of the settings page; it only loads the XAML.
 */
using Avalonia.Controls;

namespace DravaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}

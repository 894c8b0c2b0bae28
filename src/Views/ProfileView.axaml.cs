using Avalonia.Controls;
using Avalonia.Interactivity;
using DravaTix.Desktop.ViewModels;

namespace DravaTix.Desktop.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel vm && TopLevel.GetTopLevel(this) is Window window)
            await vm.OnCopyClicked(window);
    }

    /// <summary>
    /// Only a click by the user switches the mode; the switch already shows the new state here.
    /// </summary>
    private async void OnAdvancedModeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProfileViewModel vm) return;
        if (AdvancedModeSwitch.IsChecked == true) await vm.EnableTun();
        else vm.DisableTun();
    }
}

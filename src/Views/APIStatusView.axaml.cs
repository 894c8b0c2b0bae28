/*
 * Code-behind of the API status page. The copy button passes the hosting window to
 * CopyStatusAsync, and nothing happens when the view model or window is missing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DravaTix.Desktop.ViewModels;

namespace DravaTix.Desktop.Views;

public partial class APIStatusView : UserControl
{
    public APIStatusView()
    {
        InitializeComponent();
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is APIStatusViewModel vm && TopLevel.GetTopLevel(this) is Window window)
            await vm.CopyStatusAsync(window);
    }
}

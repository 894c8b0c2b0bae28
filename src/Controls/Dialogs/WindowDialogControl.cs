using Avalonia.Controls;
using Avalonia.Interactivity;
using DialogHostAvalonia;

namespace DravaTix.Desktop.Controls.Dialogs;

/// <summary>
/// Base of the dialogs shown in the window's dialog host.
/// </summary>
public class WindowDialogControl : UserControl
{
    public const string DialogHostName = "Window";

    public virtual void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        OnCancelClick(sender, e);
    }

    public void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (DialogHost.IsDialogOpen(DialogHostName)) DialogHost.Close(DialogHostName);
    }
}

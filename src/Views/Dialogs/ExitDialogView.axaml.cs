/*
 * Exit confirmation dialog. Confirming shuts the desktop application down instead of only closing
 * the dialog host, while cancelling still just closes it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using DravaTix.Desktop.Controls.Dialogs;
using DravaTix.Desktop.States;

namespace DravaTix.Desktop.Views.Dialogs;

/// <summary>
/// The tray's exit confirmation: confirming quits the app.
/// </summary>
public partial class ExitDialogView : WindowDialogControl
{
    public ExitDialogView(IWindowState windowState)
    {
        InitializeComponent();
    }

    /// <summary>
    /// Under a non-desktop lifetime the cast gives null, and confirming does nothing.
    /// </summary>
    public override void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}

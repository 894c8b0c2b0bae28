using System.Threading.Tasks;
using DravaTix.Desktop.Controls.Dialogs;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DravaTix.Desktop.ViewModels.Dialogs;
using ZalvaviaVPNLite.Core.Models.Data;

namespace DravaTix.Desktop.Views.Dialogs;

public partial class UpdateVersionDialogView : WindowDialogControl
{
    /// <summary>
    /// A null info falls back to an empty version and URL with no forced update, so the dialog can
    /// still be built.
    /// </summary>
    public UpdateVersionDialogView(AppVersionInfo info) : this(info?.NewVersion ?? string.Empty, info?.DownloadUrl ?? string.Empty, info?.ShouldForceUpdate ?? false)
    {
    }

    public UpdateVersionDialogView() : this(string.Empty, string.Empty, false)
    {
    }

    public UpdateVersionDialogView(string version, string downloadUrl, bool forceUpdate)
    {
        InitializeComponent();
        // OnConfirmClick depends on DataContext still holding this view model type.
        DataContext = new UpdateVersionDialogViewModel(version, downloadUrl, forceUpdate);
    }

    public override void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // If DataContext has been replaced with another type, the click does nothing.
        if (DataContext is not UpdateVersionDialogViewModel viewModel)
        {
            return;
        }

        ZalvaviaVPNLite.Core.Helpers.LogHelper.Information("Attempting to update to the latest version.", nameof(OnConfirmClick));
        // A pool thread posts the download back onto the UI thread, so this handler returns at
        // once without waiting for the download to finish.
        Task.Run(() =>
        {
            Dispatcher.UIThread.Post(async () =>
            {
                await viewModel.OnDownloadUpdateAsync();
            });
        });
    }
}

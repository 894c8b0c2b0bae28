/*
 * Backs the settings page. It builds a version label from localized text and the app version,
 * offers navigation to the Routing, Language and Region pages, and checks for updates. The update
 * check asks the app manager using the configured app id. When an update exists, work moves to the
 * UI thread: for a forced update PreventCloseDialog is raised first, and then the update dialog is
 * opened through DialogHost.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.States;
using DialogHostAvalonia;
using Microsoft.Extensions.Options;
using Material.Icons;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Events;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using DravaTix.Desktop.Views.Dialogs;
using ReactiveUI;
using Serilog;
using ZalvaviaVPNLite.Core.Proxies;

namespace DravaTix.Desktop.ViewModels;

public class SettingsViewModel : AuthenticatedPageViewModel
{
    private readonly AppSettings _appSettings;
    private readonly IStateManager _stateManager;
    private readonly IServerManager _serverManager;
    private readonly IAppManager _appManager;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Copied once from the static AppState when the instance is created.
    /// </summary>
    private bool _isAppTunEnabled = AppState.IsTunEnabled;
    private readonly IProxySetting _proxysetting;
    private readonly IServerState _serverstate;
    /// <summary>
    /// Raised with the version info only when an update is forced, just before the update dialog
    /// opens.
    /// </summary>
    public EventHandler<UpdateVersionEventArgs>? PreventCloseDialog;

    private string _liteText = string.Empty;
    public SettingsViewModel(IStateManager stateManager, IProxySetting proxySetting, INotificationService notificationService, IAppManager appManager, IOptions<AppSettings> appSettings, IServerManager serverManager, IWindowState windowState, IServerState serverState) : base(PageName.Settings, stateManager, windowState)
    {
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _proxysetting = proxySetting ?? throw new ArgumentNullException(nameof(proxySetting));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _appManager = appManager ?? throw new ArgumentNullException(nameof(appManager));
        _appSettings = appSettings.Value;
        // The label is the localized lite-version text followed by " v" and the app version; for
        // example, a version of 1.2.3 makes the label end in " v1.2.3".
        _liteText = LocalizationManager.GetLocalizedString("VersionLite_Text") + " v" + _stateManager.AppState.Version;
        _serverstate = serverState ?? throw new ArgumentNullException(nameof(serverState));
    }
    public string LiteText
    {
        get => _liteText;
        set => this.RaiseAndSetIfChanged(ref _liteText, value);
    }

    /// <summary>
    /// These navigation methods only change the current page through the window state, passing true
    /// as the other view models here do.
    /// </summary>
    public void GoToRouting()
    {
        WindowState.SetCurrentPage(PageName.Routing, true);
    }

    public void GoToLanguage()
    {
        WindowState.SetCurrentPage(PageName.Language, true);
    }

    public void GoToRegion()
    {
        WindowState.SetCurrentPage(PageName.Region, true);
    }

    /// <summary>
    /// "Up to date" is sent as a success notice. When an update exists, the dialog is
    /// posted to the UI thread and this method returns without waiting for the dialog to close.
    /// </summary>
    public async Task CheckForVersionUpdateAsync()
    {
        // This call has no try/catch, so a failed check propagates to the caller and no
        // notification is shown.
        var versionInfo = await _appManager.CheckForVersionUpdate(_appSettings.AppId);

        if (!versionInfo.HasUpdate)
        {
            _notificationService.Notify("MessageVersionUpToDate_Text", NotificationType.Success);
            return;
        }

        Dispatcher.UIThread.Post(async () =>
        {
            // Listeners get the chance to block closing before the dialog is shown, so a forced
            // update cannot simply be dismissed.
            if (versionInfo.ShouldForceUpdate)
            {
                PreventCloseDialog?.Invoke(this, new UpdateVersionEventArgs(versionInfo));
            }

            await DialogHost.Show(new UpdateVersionDialogView(versionInfo));
        });
    }
}

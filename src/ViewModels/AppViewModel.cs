/*
 * Backs the main window and its tray menu. It holds localized button and tray texts, refreshed
 * whenever the language setting changes, and turns tray actions into changes on IWindowState and
 * the server state. Restore, exit and smart connect all go through IsMinimizedToTray. Exit first
 * restores the window, then replaces any open dialog with the exit dialog.
 */
using DravaTix.Desktop.Options;
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Controls.Dialogs;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.States;
using DravaTix.Desktop.Views.Dialogs;
using System;
using ZalvaviaVPNLite.Core.Constants;
using Microsoft.Extensions.Options;
using Avalonia.Threading;
using DravaTix.Desktop.Localizations;
using ReactiveUI;


namespace DravaTix.Desktop.ViewModels;

public class AppViewModel : ViewModelBase
{
    private readonly IWindowState _windowState;
    private readonly AppSettings _appSettings;
    private string _backText = string.Empty;
    private string _serverText = string.Empty;
    private string _profileText = string.Empty;
    private string _trayRestoreText = string.Empty;
    private string _trayMinimizeText = string.Empty;
    private string _smartConnectText = string.Empty;
    private string _exitText = string.Empty;

    public IStateManager StateManager { get; }

    public AppViewModel(IWindowState windowState, IStateManager stateManager, IOptions<AppSettings> appSettingsOptions)
    {
        _windowState = windowState ?? throw new ArgumentNullException(nameof(windowState));

        StateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));

        _appSettings = appSettingsOptions.Value;

        // The window's buttons and the tray menu stay on screen, so their texts follow the language.
        this.WhenAnyValue(vm => vm.StateManager.SettingState.Language)
            .Subscribe(_ => { Dispatcher.UIThread.Post(UpdateTexts); });
        // Fills the texts synchronously, since the subscription above only posts its updates to
        // run later on the UI thread.
        UpdateTexts();
    }

    public string AppId => _appSettings.AppId;

    public string BackText
    {
        get => _backText;
        set => this.RaiseAndSetIfChanged(ref _backText, value);
    }

    public string ServerText
    {
        get => _serverText;
        set => this.RaiseAndSetIfChanged(ref _serverText, value);
    }

    public string ProfileText
    {
        get => _profileText;
        set => this.RaiseAndSetIfChanged(ref _profileText, value);
    }

    public string TrayRestoreText
    {
        get => _trayRestoreText;
        set => this.RaiseAndSetIfChanged(ref _trayRestoreText, value);
    }

    public string TrayMinimizeText
    {
        get => _trayMinimizeText;
        set => this.RaiseAndSetIfChanged(ref _trayMinimizeText, value);
    }

    public string SmartConnectText
    {
        get => _smartConnectText;
        set => this.RaiseAndSetIfChanged(ref _smartConnectText, value);
    }

    public string ExitText
    {
        get => _exitText;
        set => this.RaiseAndSetIfChanged(ref _exitText, value);
    }

    private void UpdateTexts()
    {
        BackText = LocalizationManager.GetLocalizedString("Back_Text");
        ServerText = LocalizationManager.GetLocalizedString("ServerTitleBar_Text");
        ProfileText = LocalizationManager.GetLocalizedString("PageProfile_Text");
        TrayRestoreText = LocalizationManager.GetLocalizedString("TrayRestore_Text");
        TrayMinimizeText = LocalizationManager.GetLocalizedString("TrayMinimize_Text");
        SmartConnectText = LocalizationManager.GetLocalizedString("SmartConnect_Text");
        ExitText = LocalizationManager.GetLocalizedString("Exit_Text");
    }

    /// <summary>
    /// A click on the tray icon restores the window, the same as the restore menu item.
    /// </summary>
    public void OnTrayIconClick()
    {
        OnTrayMaximizeClientClick();
    }

    public void OnTrayMinimizeClientClick()
    {
        _windowState.IsMinimizedToTray = true;
    }

    public void OnTrayMaximizeClientClick()
    {
        // Setting true first means the final write is always a change from true to false, even
        // when the flag already read false.
        _windowState.IsMinimizedToTray = true;
        _windowState.IsMinimizedToTray = false;
    }

    public void OnSmartConnectClick()
    {
        // Brings the window back from the tray before connecting.
        if (_windowState.IsMinimizedToTray)
            _windowState.IsMinimizedToTray = false;

        // Clearing first makes the next assignment a change from null, even when the smart connect
        // node is already the selected one.
        StateManager.ServerState.CurrentSelectedNode = null;
        StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.SmartConnectNode;
    }

    public void OnTrayExitClick()
    {
        // Restores the window so the exit dialog can be seen.
        OnTrayMaximizeClientClick();

        // Closes any dialog open in the window's named dialog host, so the exit dialog does not
        // open on top of it.
        if (DialogHostAvalonia.DialogHost.IsDialogOpen(WindowDialogControl.DialogHostName))
        {
            DialogHostAvalonia.DialogHost.Close(WindowDialogControl.DialogHostName);
        }

        DialogHostAvalonia.DialogHost.Show(new ExitDialogView(_windowState));
    }

}

using DravaTix.Desktop.Options;
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.States;
using DravaTix.Desktop.Views.Dialogs;
using System;
using ZalvaviaVPNLite.Core.Constants;
using Microsoft.Extensions.Options;


namespace DravaTix.Desktop.ViewModels;

public class AppViewModel : ViewModelBase
{
    private readonly IWindowState _windowState;
    private readonly AppSettings _appSettings;

    public IStateManager StateManager { get; }

    public AppViewModel(IWindowState windowState, IStateManager stateManager, IOptions<AppSettings> appSettingsOptions)
    {
        _windowState = windowState ?? throw new ArgumentNullException(nameof(windowState));

        StateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));

        _appSettings = appSettingsOptions.Value;
    }

    public string AppId => _appSettings.AppId;

    /// <summary>
    /// Clicking the tray icon behaves exactly like the restore menu item.
    /// </summary>
    public void OnTrayIconClick()
    {
        OnTrayMaximizeClientClick();
    }

    public void OnTrayMinimizeClientClick()
    {
        _windowState.IsMinimizedToTray = true;
    }

    /// <summary>
    /// Setting true before false forces a change notification even when the flag was already false,
    /// so listeners still restore and focus the window.
    /// </summary>
    public void OnTrayMaximizeClientClick()
    {
        _windowState.IsMinimizedToTray = true;
        _windowState.IsMinimizedToTray = false;
    }

    /// <summary>
    /// The window is restored first so the connection is visible.
    /// </summary>
    public void OnSmartConnectClick()
    {
        if (_windowState.IsMinimizedToTray)
            _windowState.IsMinimizedToTray = false;

        // Clearing first guarantees a change notification even when the smart node is already
        // selected, so the connect logic runs again.
        StateManager.ServerState.CurrentSelectedNode = null;
        StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.SmartConnectNode;
    }

    /// <summary>
    /// Restores the window so the exit confirmation is shown over a visible window.
    /// </summary>
    public void OnTrayExitClick()
    {
        OnTrayMaximizeClientClick();

        // DialogHost shows one dialog per host, so any open dialog on "Window" is closed before
        // the exit dialog is shown.
        if (DialogHostAvalonia.DialogHost.IsDialogOpen("Window"))
        {
            DialogHostAvalonia.DialogHost.Close("Window");
        }

        DialogHostAvalonia.DialogHost.Show(new ExitDialogView(_windowState));
    }

}

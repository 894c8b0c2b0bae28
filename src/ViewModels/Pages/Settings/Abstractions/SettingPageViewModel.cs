/*
 * Base for settings pages. Page name, state manager and window state go on to
 * AuthenticatedPageViewModel, and the app manager and notification service are kept for
 * subclasses. Subclasses change StateManager.SettingState and then call SaveSettings, which hands
 * the whole state to IAppManager.UpdateSettingsAsync.
 */
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using System;

namespace DravaTix.Desktop.ViewModels.Pages.Settings.Abstractions;

/// <summary>
/// Base of the pages that change settings; SaveSettings stores the whole SettingState.
/// </summary>
public abstract class SettingPageViewModel : AuthenticatedPageViewModel
{
    protected readonly IAppManager AppManager;
    protected readonly INotificationService NotificationService;

    protected SettingPageViewModel(PageName pageName, IStateManager stateManager, IWindowState windowState,
        IAppManager appManager, INotificationService notificationService) : base(pageName, stateManager, windowState)
    {
        // A null dependency throws at construction rather than at first use.
        AppManager = appManager ?? throw new ArgumentNullException(nameof(appManager));
        NotificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
    }

    protected void SaveSettings()
    {
        AppManager.UpdateSettingsAsync(StateManager.SettingState);
    }
}

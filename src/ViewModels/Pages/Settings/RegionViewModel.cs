/*
 * Lists every region except None as a localized item and preselects the region saved in settings.
 * When the user picks a region, it is saved; on Windows and macOS the current server connection is
 * dropped. Server state is then reset, a server-list refresh is queued on the UI thread, and the
 * window switches to the Server page. ServerViewModel is held through Lazy, so it is created only
 * when a selection change first needs it.
 */
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Extensions;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.States;
using Microsoft.Extensions.Options;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using ZalvaviaVPNLite.Core.Proxies;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.Models;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using DravaTix.Desktop.ViewModels.Pages.Settings.Abstractions;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Diagnostics;
using System.IO.Pipes;

namespace DravaTix.Desktop.ViewModels.Pages.Settings;

public class RegionViewModel : SettingPageViewModel
{
    private readonly Lazy<ServerViewModel> _serverViewModel;
    private readonly IProxySetting _proxysetting;
    private readonly IServerManager _serverManager;
    private readonly AppSettings _appSettings;
    private ObservableCollection<ListBoxItemData> _regionRules;
    private ListBoxItemData _selectedRegionRule;
    private IServerState ServerState { get; }

    public RegionViewModel(IStateManager stateManager, IWindowState windowState, IAppManager appManager, IProxySetting proxySetting, IServerManager serverManager,
        INotificationService notificationService, IServerState serverState, Lazy<ServerViewModel> serverViewModel, IOptions<AppSettings> appSettings)
        : base(PageName.Region, stateManager, windowState, appManager, notificationService)
    {
        ServerState = serverState ?? throw new ArgumentNullException(nameof(serverState));
        _serverViewModel = serverViewModel;
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _proxysetting = proxySetting ?? throw new ArgumentNullException(nameof(proxySetting));
        // Each item stores the region's integer value alongside its localized label; that integer
        // is cast back to the enum when a region is selected.
        _regionRules = new ObservableCollection<ListBoxItemData>(Enum.GetValues<RegionEnum>()
            .Where(region => region != RegionEnum.None)
            .Select(region => new ListBoxItemData((int)region, LocalizationManager.GetLocalizedString(region.GetTranslationKey()))));
        // Falls back to the first region when the saved one is not listed, such as None. The field
        // is set directly, so construction does not trigger the save and disconnect logic in the
        // setter.
        _selectedRegionRule = _regionRules.FirstOrDefault(region => region.Value == (int)StateManager.SettingState.Region) ?? _regionRules.First();
        _appSettings = appSettings.Value;
    }
    public ObservableCollection<ListBoxItemData> RegionRules
    {
        get => _regionRules;
        set => this.RaiseAndSetIfChanged(ref _regionRules, value);
    }
    public ListBoxItemData SelectedRegionRule
    {
        get => _selectedRegionRule;
        set
        {
            // RaiseAndSetIfChanged only skips the notification for an equal value; the save,
            // disconnect, reset and navigation below still run on every assignment.
            this.RaiseAndSetIfChanged(ref _selectedRegionRule, value);
            StateManager.SettingState.Region = (RegionEnum)SelectedRegionRule.Value;
            SaveSettings();
            Log.Debug($"Changed Region to {StateManager.SettingState.Region}");

            //Disconnect through the client to reconnect
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            {
                // The disconnect uses the app id from settings.
                _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);
            }
            ServerState.Reset();
            
            // The refresh is queued and not awaited, so the page switch below happens before the
            // node list is reloaded.
            Dispatcher.UIThread.InvokeAsync(async () => 
            {
                await _serverViewModel.Value.RefreshNodesAsync(false);
            });
            WindowState.SetCurrentPage(PageName.Server, true);
            return;
        }
    }
}

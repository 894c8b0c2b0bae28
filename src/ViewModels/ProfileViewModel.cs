/*
 * Drives the profile page: it shows the signed-in user's email, the VIP badge and the app version,
 * and handles sign-out, copying the user's id, navigation and switching the app's tunnel mode. The
 * constructor subscribes to user-state values through ReactiveUI, and each subscription posts its
 * property update to the Avalonia UI thread. Sign-out and both tunnel toggles disconnect through
 * the server manager before they change state. The tunnel toggles then reset the shared server
 * state, queue a node refresh on the server view model and open the Server page.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Helpers;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Models.Results;
using ZalvaviaVPNLite.Core.Models.Results.Base;
using ZalvaviaVPNLite.Core.Proxies;
using ZalvaviaVPNLite.Core.States;
using Microsoft.Extensions.Options;
using DravaTix.Desktop.Converters;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;

namespace DravaTix.Desktop.ViewModels;

public class ProfileViewModel : AuthenticatedPageViewModel
{
    private readonly IAuthManager _authManager;
    private readonly IServerManager _serverManager;
    private readonly IProxySetting _proxysetting;
    private readonly INotificationService _notificationService;
    private readonly AppSettings _appSettings;
    private readonly ICopyService _copyService;
    private readonly IStateManager _stateManager;
    private readonly IServerState _serverstate;
    /// <summary>
    /// Wrapped in Lazy, so the server view model is only resolved when a tunnel toggle first reads
    /// Value.
    /// </summary>
    private readonly Lazy<ServerViewModel> _serverViewModel;

    private bool _isLoggingOut;
    public bool IsLoggingOut
    {
        get => _isLoggingOut;
        set => this.RaiseAndSetIfChanged(ref _isLoggingOut, value);
    }

    public ProfileViewModel(
         IAuthManager authManager,
         IServerManager serverManager,
         IStateManager stateManager,
         IWindowState windowState,
         IProxySetting proxySetting,
         INotificationService notificationService,
         IOptions<AppSettings> appSettings,
         ICopyService copyService,
         IServerState serverState,
         Lazy<ServerViewModel> serverViewModel) : base(PageName.Profile, stateManager, windowState)
    {
        _authManager = authManager ?? throw new ArgumentNullException(nameof(authManager));
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _proxysetting = proxySetting ?? throw new ArgumentNullException(nameof(proxySetting));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        // Unlike the other dependencies, the options wrapper is not null-checked, and its Value is
        // read once and kept for the life of this view model.
        _appSettings = appSettings.Value;
        _copyService = copyService ?? throw new ArgumentNullException(nameof(copyService));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _serverViewModel = serverViewModel;
        _serverstate = serverState ?? throw new ArgumentNullException(nameof(serverState));

        // Copied once at construction; later changes to AppState.IsTunEnabled are not observed
        // here.
        _isAppTunEnabled = AppState.IsTunEnabled;

        // WhenAnyValue emits the current value on subscription and again on each change, so
        // UserEmail is set straight away. The emitted value is ignored and the state is re-read,
        // so UserEmail is empty unless the address is verified and not blank.
        this.WhenAnyValue(vm => vm._stateManager.UserState.User.IsEmailVerified)
               .Subscribe(_ =>
               {
                   Dispatcher.UIThread.Post(() =>
                   {
                       UserEmail = _stateManager.UserState.User.IsEmailVerified && !string.IsNullOrWhiteSpace(StateManager.UserState.User.Email)
                            ? StateManager.UserState.User.Email
                            : "";
                   });
               });

        this.WhenAnyValue(vm => vm.StateManager.UserState.User.IsSVIP)
               .Subscribe(svip =>
               {
                   Dispatcher.UIThread.Post(() =>
                   {
                       // Picks one of two fixed asset paths: the SVIP icon when the flag is true,
                       // otherwise the VIP icon.
                       IconVIP = svip ? "avares://DravaTix.Desktop/Assets/Icons/zalvavia-svip.svg" : "avares://DravaTix.Desktop/Assets/Icons/zalvavia-vip.svg";
                   });
               });

        // This subscription and the next both compute IsIconVisible from the same two values, so a
        // change to either one updates it. For example, IsVIP true with IsAuthenticated false
        // gives false, and once the user signs in the second subscription sets it to true.
        this.WhenAnyValue(vm => vm.StateManager.UserState.User.IsVIP)
               .Subscribe(vip =>
               {
                   Dispatcher.UIThread.Post(() =>
                   {
                       IsIconVisible = vip && StateManager.UserState.IsAuthenticated;
                   });
               });

        this.WhenAnyValue(vm => vm.StateManager.UserState.IsAuthenticated)
               .Subscribe(logged =>
               {
                   Dispatcher.UIThread.Post(() =>
                   {
                       IsIconVisible = logged && StateManager.UserState.User.IsVIP ;
                   });
               });
    }

    public string Version
    {
        get
        {
            // Turns the configured AppId into a display name; a null result becomes an empty
            // string before the version string is built from it.
            var appName = new AppNameConverter().Convert(
                 _appSettings.AppId,
                 typeof(string),
                 null,
                 CultureInfo.CurrentCulture
             )?.ToString() ?? string.Empty;

            return StateManager.AppState.GetVersionString(appName);
        }
    }


    private string? _currentPageName;
    public string CurrentPageName
    {
        get => _currentPageName;
        set => this.RaiseAndSetIfChanged(ref _currentPageName, value);
    }
    private string? _useremail;
    public string UserEmail
    {
        get => _useremail;
        set => this.RaiseAndSetIfChanged(ref _useremail, value);
    }

    private string _iconvip;
    public string IconVIP
    {
        get => _iconvip;
        set => this.RaiseAndSetIfChanged(ref _iconvip, value);
    }

    private bool _iconVisible;
    public bool IsIconVisible
    {
        get => _iconVisible;
        set => this.RaiseAndSetIfChanged(ref _iconVisible, value);
    }
    /// <summary>
    /// IsLoggingOut is true while this method runs and is cleared after the result has been
    /// reported.
    /// </summary>
    public async Task OnSignOutClicked()
    {
        IsLoggingOut = true;
        // The server connection is only dropped on Windows and macOS; on other systems the logout
        // goes ahead without it.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);
        }
        var result = await _authManager.LogoutAsync(_appSettings.AppId);
        // Data is the success flag. On success the server message, or a default success key, is
        // shown and the app navigates to Login; failures stay on this page.
        if (result.Data)
        {
            _notificationService.Notify(result.Message ?? "MessageUserIsLoggedOutSuccess_Text", NotificationType.Success);
            WindowState.SetCurrentPage(PageName.Login);
        }
        else if (result.Message == "MessageNetworkFailure_Text")
        {
            _notificationService.Notify(result.Message, NotificationType.Error);
        }
        else
        {
            _notificationService.Notify(result.Message ?? "MessageGenericError_Text", NotificationType.Error);
        }
        IsLoggingOut = false;
    }

    public async Task OnCopyClicked(Window window)
    {
        // Does nothing for an anonymous user; otherwise the user's ExternalId is copied through
        // the copy service using the given window.
        if (!StateManager.UserState.IsAuthenticated)
        {
            return;
        }


        await _copyService.OnCopyAsync(window, StateManager.UserState.User.ExternalId);
    }

    public void GoToAccount()
    {
        WindowState.SetCurrentPage(PageName.Account);
    }

    public void GoToSettings()
    {
        WindowState.SetCurrentPage(PageName.Settings);
    }
    private bool _isAppTunEnabled;
    public bool IsAppTunEnabled
    {
        get => _isAppTunEnabled;
        set
        {
            // Only raises change notifications when the value actually changes.
            if (_isAppTunEnabled != value)
            {
                _isAppTunEnabled = value;
                OnPropertyChanged(nameof(IsAppTunEnabled));
            }
        }
    }

    /// <summary>
    /// This event hides the base PropertyChanged; OnPropertyChanged raises both, so bindings that
    /// listen through the base type receive IsAppTunEnabled changes too.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises this class's event and ReactiveUI's RaisePropertyChanged, so subscribers of either
    /// one are told.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        this.RaisePropertyChanged(propertyName);
    }

    public async Task EnableTun()
    {
        // The tunnel-mode call is always awaited, even when tunnel mode is already on; the rest of
        // the steps only run when it was off.
        await _serverManager.EnableTunMode(_appSettings.AppId);

        if (!AppState.IsTunEnabled)
        {
            _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);

            AppState.IsTunEnabled = true;

            LogHelper.Information("Advanced mode enabled", nameof(EnableTun));

            _serverstate.Reset();
            // Not awaited: the refresh is queued on the UI thread, and navigation goes ahead
            // without waiting for the node list to finish loading.
            Dispatcher.UIThread.InvokeAsync(async () => await _serverViewModel.Value.RefreshNodesAsync(true));
            WindowState.SetCurrentPage(PageName.Server);
        }
    }

    /// <summary>
    /// Mirrors EnableTun without calling into the server manager's tunnel mode: if tunnel mode is
    /// on, it disconnects, clears the flag, resets server state, queues a refresh and opens the
    /// Server page. If it is already off, nothing happens.
    /// </summary>
    public void DisableTun()
    {
        if (AppState.IsTunEnabled)
        {
            _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);

            AppState.IsTunEnabled = false;

            LogHelper.Information("Advanced mode disabled", nameof(DisableTun));

            _serverstate.Reset();
            Dispatcher.UIThread.InvokeAsync(async () => await _serverViewModel.Value.RefreshNodesAsync(true));
            WindowState.SetCurrentPage(PageName.Server);
        }
    }
}

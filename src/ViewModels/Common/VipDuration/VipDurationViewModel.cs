/*
 * Shows the signed-in user's remaining SVIP or VIP time as day, hour and minute counters and keeps
 * it current. When authentication turns on, it loads the duration on the UI thread and starts a
 * 30-second timer that reloads it. When authentication turns off, both timers stop and the
 * counters reset to zero. Each load prefers SVIP time over VIP time, updates the user's IsSVIP and
 * IsVIP flags, and restarts a per-second SVIP countdown. When that countdown runs out, or the SVIP
 * flag flips, the server connection is dropped and the node list is refreshed. Language and
 * new-user changes reload the localized labels.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using ZalvaviaVPNLite.Core.Helpers;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Proxies;
using ZalvaviaVPNLite.Core.Services;
using ZalvaviaVPNLite.Core.States;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Timers;
using Microsoft.Extensions.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.Options;

namespace DravaTix.Desktop.ViewModels.Common.VipDuration;

public class VipDurationViewModel : ViewModelBase
{
    private readonly IStateManager _stateManager;
    private readonly IUserManager _userManager;
    private readonly ConnectViewModel _connectViewModel;
    private readonly IUserService _userService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Created on the first login and kept for later logins, so its Tick handler is attached only
    /// once.
    /// </summary>
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Lazy, so ServerViewModel is resolved only when a disconnect and refresh actually happen.
    /// </summary>
    private readonly Lazy<ServerViewModel> _serverViewModel;
    private readonly IProxySetting _proxysetting;
    private readonly IServerManager _serverManager;
    private readonly AppSettings _appSettings;
    private readonly IServerState _serverstate;
    private bool _showControl;
    private bool _showExpiredView;
    private int _remainingDays;
    private int _remainingHours;
    private int _remainingMinutes;
    /// <summary>
    /// Ticks on a thread-pool thread, so expiry work is sent to the UI thread.
    /// </summary>
    private System.Timers.Timer? _svipTimer; // 用于倒计时的Timer
    /// <summary>
    /// Counts down once per tick and holds one second more than the SVIP time it was started with.
    /// </summary>
    private long _remainingSeconds;


    /// <summary>
    /// Bound to the days cell. The second counter holds hours and the third holds minutes, and all
    /// three are filled by UpdateCounters.
    /// </summary>
    public VipDurationCounterViewModel FirstVipDurationCounter { get; } = new VipDurationCounterViewModel();
    public VipDurationCounterViewModel SecondVipDurationCounter { get; } = new VipDurationCounterViewModel();
    public VipDurationCounterViewModel ThirdVipDurationCounter { get; } = new VipDurationCounterViewModel();

    private string _daysText = string.Empty;

    private string _hoursText = string.Empty;

    private string _minutesText = string.Empty;

    private string _remainingVIPText = string.Empty;

    private string _vipRemaininglabel = string.Empty;

    private string _vipExtendLabel = string.Empty;

    private string _vipExpiredText = string.Empty;

    public VipDurationViewModel(
        IStateManager stateManager,
        IUserManager userManager,
        IUserService userService,
        INotificationService notificationService,
        Lazy<ServerViewModel> serverViewModel,
        IServerManager serverManager,
        IOptions<AppSettings> appSettingsOptions,
        IProxySetting proxySetting,
        IServerState serverState,
        ConnectViewModel connectViewModel)
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _userService = userService ?? throw new ArgumentNullException(nameof(userService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _connectViewModel = connectViewModel ?? throw new ArgumentNullException(nameof(connectViewModel));
        _serverViewModel = serverViewModel;
        _appSettings = appSettingsOptions.Value;
        _proxysetting = proxySetting ?? throw new ArgumentNullException(nameof(proxySetting));
        _serverstate = serverState ?? throw new ArgumentNullException(nameof(serverState));
        // Fills the labels before any subscription fires, so bindings never see empty text.
        UpdateDurationTexts();
        // WhenAnyValue emits the current value on subscription, so this also runs once for the
        // state present at construction.
        this.WhenAnyValue(vm => vm._stateManager.UserState.IsAuthenticated)
            .Subscribe(isAuthenticated =>
            {
               
                ShowControl = isAuthenticated;
                // Resets the counters on every login change, so no earlier user's time is shown
                // before the next load finishes.
                UpdateCounters(0, 0, 0);
                if (!isAuthenticated)
                {
                    StopUpdateTimer();
                    StopSVIPCountdown();
                }
                else
                {
                    // 使用 Task.Run 来调用异步方法
                    Task.Run(() =>
                    {
                        // 在 UI 线程上运行异步方法
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await LoadVipDurationAsync();
                            StartUpdateTimer();
                        });
                    });
                }
            });
        // A language change re-reads all labels in the new culture.
        this.WhenAnyValue(vm => vm._stateManager.SettingState.Language)
            .Subscribe(_ =>
            {
                Dispatcher.UIThread.Post(() => { UpdateDurationTexts(); });
            });
        // IsNew chooses between the new-user and the returning-user label variants.
        this.WhenAnyValue(vm => vm._stateManager.UserState.User.IsNew)
            .Subscribe(_ =>
            {
                Dispatcher.UIThread.Post(() => { UpdateDurationTexts(); });
            });
    }

    public bool ShowControl
    {
        get => _showControl;
        set => this.RaiseAndSetIfChanged(ref _showControl, value);
    }

    public bool ShowExpiredView
    {
        get => _showExpiredView;
        set => this.RaiseAndSetIfChanged(ref _showExpiredView, value);
    }

    public int RemainingDays
    {
        get => _remainingDays;
        set => this.RaiseAndSetIfChanged(ref _remainingDays, value);
    }

    public int RemainingHours
    {
        get => _remainingHours;
        set => this.RaiseAndSetIfChanged(ref _remainingHours, value);
    }

    public int RemainingMinutes
    {
        get => _remainingMinutes;
        set => this.RaiseAndSetIfChanged(ref _remainingMinutes, value);
    }

    public string DaysText
    {
        get => _daysText;
        set => this.RaiseAndSetIfChanged(ref _daysText, value);
    }

    public string HoursText
    {
        get => _hoursText;
        set => this.RaiseAndSetIfChanged(ref _hoursText, value);
    }

    public string MinutesText
    {
        get => _minutesText;
        set => this.RaiseAndSetIfChanged(ref _minutesText, value);
    }

    public string RemainingVIPText
    {
        get => _remainingVIPText;
        set => this.RaiseAndSetIfChanged(ref _remainingVIPText, value);
    }

    public string VIPRemainingLabel
    {
        get => _vipRemaininglabel;
        set => this.RaiseAndSetIfChanged(ref _vipRemaininglabel, value);
    }

    public string VIPExtendLabel
    {
        get => _vipExtendLabel;
        set => this.RaiseAndSetIfChanged(ref _vipExtendLabel, value);
    }

    public string VipExpiredText
    {
        get => _vipExpiredText;
        set => this.RaiseAndSetIfChanged(ref _vipExpiredText, value);
    }

    public Task OnOpenPurchasePage()
    {
        // Delegates to ConnectViewModel so both views open the same purchase flow.
        return _connectViewModel.OnOpenPurchasePage();
    }


    /// <summary>
    /// Gets the remaining durations, turns them into seconds and chooses the state. SVIP time above
    /// zero wins over VIP time, and a positive remainder under 60 seconds still shows one minute.
    /// Any exception is logged and the previous display is left as it was.
    /// </summary>
    private async Task LoadVipDurationAsync()
    {
        try
        {
            // A duration already held in UserState is used once and then cleared, so the next load
            // asks the user manager again.
            UserManager.VipDurationInfo result;
            // 记录之前的状态
            if (_stateManager.UserState.RemainingVipDuration == null)
            {
                result = await _userManager.GetRemainingVipDurationAsync();
            }
            else
            {
                result = _stateManager.UserState.RemainingVipDuration;
                _stateManager.UserState.RemainingVipDuration = null;
            }

            // Example: 1 day, 2 h, 3 min and 4 s gives 86400 + 7200 + 180 + 4 = 93784 seconds.
            var vipSeconds = result.vipduration.Days * 24 * 60 * 60 +
                             result.vipduration.Hours * 60 * 60 +
                             result.vipduration.Minutes * 60 +
                             result.vipduration.Seconds;

            var svipSeconds = result.svipduration.Days * 24 * 60 * 60 +
                              result.svipduration.Hours * 60 * 60 +
                              result.svipduration.Minutes * 60 +
                              result.svipduration.Seconds;

            // SVIP time is gone. If the user was SVIP and this is not the first load, the
            // connection is dropped and the free nodes are reloaded before the flag is cleared.
            if (svipSeconds <= 0)
            {
                // SVIP已失效
                if (_stateManager.UserState?.User?.IsSVIP == true && !_stateManager.ServerState.IsFirstLoad)
                {
                    await SVIPstateChanged();
                }
                _stateManager.UserState.User.IsSVIP = false;
                // Only in this case is IsVIP cleared and the expired view shown.
                if (vipSeconds <= 0)
                {
                    // VIP 也已失效
                    _stateManager.UserState.User.IsVIP = false;
                    UpdateCounters(0, 0, 0);
                    ShowExpiredView = true;
                }
                else if (vipSeconds <= 60 && vipSeconds > 0)
                {
                    // VIP 在 60 秒內即將到期
                    UpdateCounters(0, 0, 1);
                    ShowExpiredView = false;
                }
                else
                {
                    // VIP 有效
                    UpdateCounters(result.vipduration.Days, result.vipduration.Hours, result.vipduration.Minutes);
                    ShowExpiredView = false;
                }
            }
            else if (svipSeconds <= 60 && svipSeconds > 0)
            {
                // SVIP 在 60 秒內即將到期
                if (_stateManager.UserState?.User?.IsSVIP == false && !_stateManager.ServerState.IsFirstLoad)
                {
                    await SVIPstateChanged();
                }
                _stateManager.UserState.User.IsSVIP = true;
                // Restarts the per-second countdown from the exact remaining seconds, so expiry
                // does not wait for the next 30-second reload.
                StartSVIPCountdown(svipSeconds);
                UpdateCounters(0, 0, 1);
                ShowExpiredView = false;
            }
            else
            {
                // SVIP 正常
                if (_stateManager.UserState?.User?.IsSVIP == false && !_stateManager.ServerState.IsFirstLoad)
                {
                    await SVIPstateChanged();
                }
                _stateManager.UserState.User.IsSVIP = true;
                StartSVIPCountdown(svipSeconds);
                UpdateCounters(result.svipduration.Days, result.svipduration.Hours, result.svipduration.Minutes);
                ShowExpiredView = false;
            }

            // 觸發網絡狀態更新（根據 VIP/SVIP 狀態顯示不同內容）
            _stateManager.UserState.SetUser(_stateManager.UserState.User);
            // Runs after the flag changes, because the content text depends on IsSVIP.
            UpdateDurationTexts();
        }
        catch (System.Net.Http.HttpRequestException httpEx)
        {
            // Logs the most specific inner cause it can find: a WebException status, then a socket
            // error code, then the plain message.
            var webEx = httpEx.InnerException as System.Net.WebException;
            if (webEx != null)
                LogHelper.Error($"WebException Status: {webEx.Status}", "LoadVipDurationAsync");
            else if (httpEx.InnerException is System.Net.Sockets.SocketException socketEx)
                LogHelper.Error($"Socket Error Code: {socketEx.SocketErrorCode}", "LoadVipDurationAsync");
            else
                LogHelper.Error("HTTP Request Error: " + httpEx.Message, "LoadVipDurationAsync");
        }
        catch (Exception ex)
        {
            LogHelper.Error(ex.Message, "LoadVipDurationAsync");
        }
    }

    /**
    停止 SVIP 倒數
    */
    public void StopSVIPCountdown()
    {
        // Safe to call when no countdown is running.
        if (_svipTimer != null)
        {
            _svipTimer.Stop();
            _svipTimer.Dispose();
            _svipTimer = null;
        }
    }

    /**
     開始 SVIP 倒數
     */
    public void StartSVIPCountdown(long totalSeconds)
    {
        // Stopping first means at most one countdown timer exists at a time.
        StopSVIPCountdown();
        // Example: 3 seconds gives 4, so the countdown reaches zero on the fourth tick, one second
        // after the reported time.
        _remainingSeconds = totalSeconds+1;
        _svipTimer = new System.Timers.Timer(1000);
        _svipTimer.Elapsed += OnSvipTimerTick;
        // AutoReset keeps it ticking every second until it is stopped.
        _svipTimer.AutoReset = true;
        _svipTimer.Start();
    }

    private void OnSvipTimerTick(object? sender, ElapsedEventArgs e)
    {
        _remainingSeconds--;
        // Stopping the timer at zero makes the expiry work run once per countdown.
        if (_remainingSeconds <= 0)
        {
            _svipTimer?.Stop();
            TimerOnSVIPExpired();
        }
    }

    // 倒數結束後執行的方法
    private async Task TimerOnSVIPExpired()
    {
        try
        {

            // Disconnects first and then reloads the duration, so the counters and flags reflect
            // the expired SVIP before the free node list is refreshed.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);
                await LoadVipDurationAsync(); // 刷新 UI 顯示剩餘天時分
                await _serverViewModel.Value.RefreshNodesAsync(false); // 刷新 Free 服務器信息
            });
        }
        catch (Exception ex)
        {
            // Failures are logged only, and the countdown is not restarted here.
            LogHelper.Error(ex.Message, nameof(TimerOnSVIPExpired));
        }
    }

    /// <summary>
    /// Drops the current connection and reloads the free server nodes on the UI thread whenever the
    /// SVIP flag is about to change outside the first load.
    /// </summary>
    private async Task SVIPstateChanged()
    {
        try
        {

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                _serverManager.DisconnectFromServer(_proxysetting, _appSettings.AppId);
                await _serverViewModel.Value.RefreshNodesAsync(false); // 刷新 Free 服务器信息
            });
        }
        catch (Exception ex)
        {
            LogHelper.Error(ex.Message, nameof(SVIPstateChanged));
        }
    }

    // 更新三組計數器的方法
    private void UpdateCounters(int days, int hours, int minutes)
    {
        // Days are capped at 999, hours wrap at 24 and minutes wrap at 60. Example: (1200, 26, 75)
        // becomes 999, 2 and 15.
        RemainingDays = Math.Min(days, 999);
        RemainingHours = hours % 24;
        RemainingMinutes = minutes % 60;


        FirstVipDurationCounter.Value = RemainingDays;
        // D2 pads to two digits: 5 becomes "05", while 999 stays "999".
        FirstVipDurationCounter.DisplayValue = RemainingDays.ToString("D2");

        SecondVipDurationCounter.Value = RemainingHours;
        SecondVipDurationCounter.DisplayValue = RemainingHours.ToString("D2");

        ThirdVipDurationCounter.Value = RemainingMinutes;
        ThirdVipDurationCounter.DisplayValue = RemainingMinutes.ToString("D2");
    }

    // 開始定時器，每30秒刷新一次 VIP 状态
    private void StartUpdateTimer()
    {
        // The timer is built only once, so restarting after logout does not attach a second Tick
        // handler.
        if (_updateTimer == null)
        {
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30) // 每30秒刷新一次
            };
            _updateTimer.Tick += async (s, e) => await LoadVipDurationAsync();
        }

        // Avoids restarting a timer that is already running.
        if (!_updateTimer.IsEnabled)
        {
            _updateTimer.Start();
        }
    }

    // 停止定时器
    private void StopUpdateTimer()
    {
        // Only stops the timer and keeps it for the next login.
        if (_updateTimer?.IsEnabled == true)
        {
            _updateTimer.Stop();
        }
    }

    // 本地化文本更新
    private void UpdateDurationTexts()
    {
        DaysText = LocalizationManager.GetLocalizedString("VipDurationDays_Text");
        HoursText = LocalizationManager.GetLocalizedString("VipDurationHours_Text");
        MinutesText = LocalizationManager.GetLocalizedString("VipDurationMinutes_Text");
        // A missing user falls back to the VIP content text.
        RemainingVIPText = _stateManager.UserState?.User?.IsSVIP == true
            ? LocalizationManager.GetLocalizedString("SVipDurationContent_Text")
            : LocalizationManager.GetLocalizedString("VipDurationContent_Text");
        // A user marked as new gets the new-user remaining label and the buy label instead of the
        // extend label.
        VIPRemainingLabel = _stateManager.UserState?.User?.IsNew == true
            ? LocalizationManager.GetLocalizedString("NewVipLabel_Text")
            : LocalizationManager.GetLocalizedString("VipRemainingLabel_Text");
        VIPExtendLabel = _stateManager.UserState?.User?.IsNew == true
            ? LocalizationManager.GetLocalizedString("BuyVipLabel_Text")
            : LocalizationManager.GetLocalizedString("VipExtendLabel_Text");
        VipExpiredText = LocalizationManager.GetLocalizedString("VipExpired_Text");
    }
}

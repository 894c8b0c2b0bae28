/*
 * Starts the desktop UI. Once Avalonia has initialised under a classic desktop lifetime, it builds
 * the dependency-injection container from a generic host, loads the saved settings and sets the
 * localization culture from them. It then makes the singleton AppViewModel the data context, picks
 * the theme variant from its AppId and puts two header bitmaps into the resources. Last, it
 * creates the main window and navigates to Login. The order matters: the window resolves services
 * in its constructor, and it only sees the first navigation because it subscribes before
 * SetCurrentPage is called.
 */
using System;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using DravaTix.Desktop.Themes;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.ViewModels.Common.VipDuration;
using DravaTix.Desktop.ViewModels.Pages.Account;
using DravaTix.Desktop.ViewModels.Pages.Settings;
using DravaTix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ReactiveUI;
using Serilog;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Options;
using ZalvaviaVPNLite.Core.Plugins;
using ZalvaviaVPNLite.Core.Proxies;
using ZalvaviaVPNLite.Core.Services;
using ZalvaviaVPNLite.Core.States;
using ZalvaviaVPNLite.Core.Toolbox.Connection;

namespace DravaTix.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Set by Start. It stays null until then, and for good under any lifetime other than classic
    /// desktop.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Any other lifetime gets no window from here and never calls Start.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null; an empty array is passed then.
            desktop.MainWindow = Start(desktop.Args ?? []);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the services, applies the app's theme and opens the window on the Login page.
    /// </summary>
    public MainWindow Start(string[] args)
    {
        // Start must run on the UI thread. Its synchronization context is captured so that
        // ReactiveUI's main-thread scheduler posts there, and the null-forgiving operator assumes
        // such a context exists.
        RxApp.MainThreadScheduler = new SynchronizationContextScheduler(SynchronizationContext.Current!);
        var services = Services = BuildServices(args);
        var appViewModel = services.GetRequiredService<AppViewModel>();
        DataContext = appViewModel;
        // The tests show app id "3" giving the Pure theme, and "0" and "7" giving Zalvavia.
        RequestedThemeVariant = ThemePage.GetTheme(appViewModel.AppId);
        // Stored under keys so that XAML can refer to the images as resources.
        Resources["PageHeaderImage"] = new Bitmap(AssetLoader.Open(new Uri("avares://DravaTix.Desktop/Assets/Images/page-header.png")));
        Resources["PageHeaderSVIPImage"] = new Bitmap(AssetLoader.Open(new Uri("avares://DravaTix.Desktop/Assets/Images/page-header-svip.png")));

        // Built only after the container and data context exist, since its constructor resolves
        // services from them.
        var window = new MainWindow(services);
        // The window is already subscribed, so this change reaches its PropertyChanged handler and
        // shows the Login page.
        services.GetRequiredService<IWindowState>().SetCurrentPage(PageName.Login);
        return window;
    }

    /// <summary>
    /// The container, from appsettings.json, environment variables and the command line; the saved
    /// settings are loaded and their language applied.
    /// </summary>
    public static IServiceProvider BuildServices(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        // The content root is the executable's folder, so appsettings.json is found whatever the
        // working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var services = builder.Services;
        services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
        services.Configure<CoreOptions>(builder.Configuration.GetSection("Core"));
        // IAppSettings resolves the same bound object as IOptions<AppSettings>.Value, because the
        // options value is created once.
        services.AddSingleton<IAppSettings>(provider => provider.GetRequiredService<IOptions<AppSettings>>().Value);

        services.AddSingleton<ServerState>();
        // Forwards to the concrete registration, so ServerState and IServerState give one shared
        // instance.
        services.AddSingleton<IServerState>(provider => provider.GetRequiredService<ServerState>());
        services.AddSingleton<IStateManager, StateManager>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IAuthManager, AuthManager>();
        services.AddSingleton<IUserManager, UserManager>();
        services.AddSingleton<IAppManager, AppManager>();
        services.AddSingleton<IServerManager, ServerManager>();
        services.AddSingleton<IProcessManager, ProcessManager>();
        services.AddSingleton<ILatencyChecker, LatencyChecker>();
        services.AddSingleton<IProxySetting, SystemProxySetting>();
        services.AddSingleton<TunAdapter>();

        services.AddSingleton<IWindowState, WindowState>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<ICopyService, CopyService>();

        services.AddSingleton<AppViewModel>();
        services.AddSingleton<ConnectViewModel>();
        services.AddSingleton<VipDurationViewModel>();
        // Transient view models are built anew on every resolution.
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<ServerViewModel>();
        // One shared ServerViewModel is created on the first Value access. It is separate from the
        // transient instances that MainWindow resolves for the Server page.
        services.AddSingleton(provider => new Lazy<ServerViewModel>(provider.GetRequiredService<ServerViewModel>));
        services.AddTransient<ProfileViewModel>();
        services.AddTransient<AccountViewModel>();
        services.AddTransient<VerifyEmailViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<RegionViewModel>();
        services.AddTransient<APIStatusViewModel>();

        // Only the built host's service provider is kept.
        var provider = builder.Build().Services;
        // Must come before the culture line, which reads SettingState.Language from the loaded
        // settings.
        provider.GetRequiredService<IAppManager>().LoadSettings();
        // Only CHS gives zh-Hans; every other language gives en-US.
        Assets.Localizations.Resources.Culture = new CultureInfo(
            provider.GetRequiredService<IStateManager>().SettingState.Language == LanguageEnum.CHS ? "zh-Hans" : "en-US");
        return provider;
    }
}

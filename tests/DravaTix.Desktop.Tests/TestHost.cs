using ApiServer;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.States;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.Views;
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Tests;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(TestHost))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaTix.Desktop.Tests;

/// <summary>
/// The backend stand-in on a free 127.0.0.1 port, and the app's own container pointed at it.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly WebApplication _server;
    private MainWindow? _window;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private TestHost(WebApplication server, AccountStore store)
    {
        _server = server;
        Store = store;
        BaseUrl = server.Urls.First();
    }

    public AccountStore Store { get; }
    public string BaseUrl { get; }
    public string SettingsFolder { get; } = Directory.CreateTempSubdirectory("dravatix-tests").FullName;

    /// <summary>
    /// Starts the stand-in; its settings can be overridden as command-line arguments.
    /// </summary>
    public static async Task<TestHost> StartAsync(params string[] serverArgs)
    {
        var store = new AccountStore();
        var server = ApiServerApp.Create(["--urls", "http://127.0.0.1:0", .. serverArgs], store);
        await server.StartAsync();
        return new TestHost(server, store);
    }

    /// <summary>
    /// The app's container, with its base URL on the stand-in and its settings in a fresh folder.
    /// </summary>
    public IServiceProvider BuildServices() => App.BuildServices(Args);

    private string[] Args => [$"--Core:ProductionBaseurls=[\"{BaseUrl}\"]", $"--Core:SettingsFolder={SettingsFolder}"];

    /// <summary>
    /// Starts the app as Program does and shows its window.
    /// </summary>
    public (IServiceProvider Services, MainWindow Window) StartApp()
    {
        var app = (App)Application.Current!;
        var window = _window = app.Start(Args);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (app.Services!, window);
    }

    /// <summary>
    /// The app started and signed in by registering, as a user does; beforeSigningIn sees the
    /// services first.
    /// </summary>
    public async Task<(IServiceProvider Services, MainWindow Window)> StartSignedIn(Action<IServiceProvider>? beforeSigningIn = null)
    {
        var (services, window) = StartApp();
        beforeSigningIn?.Invoke(services);
        var register = Shown<RegisterViewModel>(window);
        register.Password = register.ConfirmPassword = "password1";
        await register.OnRegisterClicked();
        Assert.True(Get<IStateManager>(services).UserState.IsAuthenticated);
        return (services, window);
    }

    /// <summary>
    /// The text of the notification on screen.
    /// </summary>
    public static string? Notice(Window window) =>
        (window.GetVisualDescendants().OfType<NotificationCard>().LastOrDefault()?.Content as INotification)?.Message;

    /// <summary>
    /// The view model of the page the window shows.
    /// </summary>
    public static T Shown<T>(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        return (T)window.FindControl<ContentControl>("PageHost")!.Content!;
    }

    /// <summary>
    /// Opens the page as the app does and returns the view model the window shows.
    /// </summary>
    public static T Show<T>(IServiceProvider services, Window window, PageName page)
    {
        Get<IWindowState>(services).SetCurrentPage(page);
        return Shown<T>(window);
    }

    /// <summary>
    /// Clicks the window's button that shows the text.
    /// </summary>
    public static void Click(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static string Text(string key) => LocalizationManager.GetLocalizedString(key);

    public static T Get<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>();

    /// <summary>
    /// Runs what the code posts to the UI thread until the condition holds (5 s at most).
    /// </summary>
    public static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // The app's window closes too, so each test has the only dialog host.
        _window?.Close();
        await _server.DisposeAsync();
        if (Directory.Exists(SettingsFolder)) Directory.Delete(SettingsFolder, true);
    }
}

using ApiServer;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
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
    public IServiceProvider BuildServices(params string[] args) =>
        App.BuildServices([$"--Core:ProductionBaseurls=[\"{BaseUrl}\"]", $"--Core:SettingsFolder={SettingsFolder}", .. args]);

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
        await _server.DisposeAsync();
        Directory.Delete(SettingsFolder, true);
    }
}

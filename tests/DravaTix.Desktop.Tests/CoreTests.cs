/*
 * Checks core services directly from a container, mostly without a window. It covers how ApiClient
 * picks its base URL from saved settings, and how registration and version checks answer against a
 * running or stopped backend. It also covers how ServerManager builds node lists and rows, and how
 * settings round-trip. Most tests start a backend with StartAsync and build services from it.
 * Settings are read back through a second BuildServices call, so the expected values come from
 * what was saved, not from the first container's state.
 */
using Avalonia.Headless.XUnit;
using ZalvaviaVPNLite.Core.Constants;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Services;
using ZalvaviaVPNLite.Core.States;
using static DravaTix.Desktop.Tests.TestHost;

namespace DravaTix.Desktop.Tests;

public class CoreTests
{
    [Fact]
    public void BaseUrlIsTheSavedListOfTheEnvironmentElseTheBuiltInOne()
    {
        // A StateManager built by hand, with no backend, is enough because BaseUrl only reads the
        // settings and app state.
        var stateManager = new StateManager(new ServerState());
        var apiClient = new ApiClient(stateManager);
        stateManager.SettingState.ProductionBaseurls = "[\"http://127.0.0.1:1/\", \"http://127.0.0.1:2\"]";

        Assert.Equal("http://127.0.0.1:1", apiClient.BaseUrl);
        // Staging has no saved list yet, so the built-in first staging URL is expected.
        stateManager.AppState.Environment = CoreConstants.EnvironmentTypeEnum.Staging;
        Assert.Equal(CoreConstants.Urls.StagingUrl[0], apiClient.BaseUrl);
        // Once a staging list is saved, its first entry replaces the built-in one.
        stateManager.SettingState.StagingBaseurls = "[\"http://127.0.0.1:3\"]";
        Assert.Equal("http://127.0.0.1:3", apiClient.BaseUrl);
    }

    [AvaloniaFact]
    public async Task AnUnreachableBackendGivesTheNetworkFailureAnswer()
    {
        // The services are built while the backend runs, so they point at its port; disposing it
        // right after leaves that port closed.
        var host = await StartAsync();
        var services = host.BuildServices();
        await host.DisposeAsync();

        var result = await Get<IAuthManager>(services).RegisterAsync("password1", "", "0");

        Assert.False(result.Data);
        // The manager's Message is the localization key itself, not the translated text.
        Assert.Equal("MessageNetworkFailure_Text", result.Message);
    }

    [AvaloniaFact]
    public async Task AnUpdateIsANewerVersionAndForcedBelowTheLowestSupported()
    {
        await using var current = await StartAsync();
        // With the backend's default version settings, the check reports no update.
        Assert.False((await Get<IAppManager>(current.BuildServices()).CheckForVersionUpdate("0")).HasUpdate);

        // Backend settings are overridden as command-line arguments.
        await using var newer = await StartAsync("--CheckVersion:NewestVersion=1.2.0", "--CheckVersion:LowestSupportedVersion=1.1.0");
        var info = await Get<IAppManager>(newer.BuildServices()).CheckForVersionUpdate("0");

        Assert.True(info.HasUpdate);
        Assert.True(info.ShouldForceUpdate);
        Assert.Equal("1.2.0", info.NewVersion);
        // The download link is the backend's base URL plus "/download/0".
        Assert.Equal($"{newer.BaseUrl}/download/0", info.DownloadUrl);
    }

    [AvaloniaFact]
    public async Task NodesStartWithSmartConnectAndACountryGivesOneRowPerServer()
    {
        await using var host = await StartAsync();
        var services = host.BuildServices();
        var stateManager = Get<IStateManager>(services);
        var serverManager = Get<IServerManager>(services);
        // The region is set before the first load, so the China list is fetched.
        stateManager.SettingState.Region = RegionEnum.China;

        // IsFirstLoad is still true after the first GetNodesAsync and turns false only after a
        // second call.
        var nodes = await serverManager.GetNodesAsync(false);
        Assert.True(stateManager.ServerState.IsFirstLoad);
        await serverManager.GetNodesAsync(false);
        Assert.False(stateManager.ServerState.IsFirstLoad);

        Assert.Same(stateManager.ServerState.SmartConnectNode, nodes[0]);
        Assert.True(nodes[0].IsSmartConnect);
        // The Smart Connect node at index 0 carries every server of all the other nodes, so its
        // count equals their sum.
        Assert.Equal(nodes.Skip(1).Sum(node => node.Servers.Count), nodes[0].Servers.Count);
        Assert.Equal("Hong Kong", nodes[1].Country);

        // CreateServerNodesForCountry reads ServerState.Nodes, so the fetched list is stored there
        // first.
        stateManager.ServerState.Nodes = new(nodes);
        var rows = serverManager.CreateServerNodesForCountry("Hong Kong", false);
        // The rows, in order, hold exactly the Hong Kong node's servers, each row flagged as a
        // server of that country.
        Assert.Equal(nodes[1].Servers, rows.SelectMany(row => row.Servers));
        Assert.All(rows, row => Assert.True(row.IsServer && row.Country == "Hong Kong"));
        // "Streaming" yields no rows.
        Assert.Empty(serverManager.CreateServerNodesForCountry("Streaming", false));
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedAndLoadedBackWithConfiguredUrlsWinning()
    {
        await using var host = await StartAsync();
        var stateManager = Get<IStateManager>(host.BuildServices());
        stateManager.SettingState.Language = LanguageEnum.EN;
        stateManager.SettingState.Region = RegionEnum.Overseas;
        stateManager.SettingState.StagingBaseurls = "[\"http://127.0.0.1:4\"]";
        stateManager.SettingState.ProductionBaseurls = "[\"http://127.0.0.1:5\"]";
        // Settings are written through IAppManager, and are then read back through another
        // container.
        await Get<IAppManager>(host.BuildServices()).UpdateSettingsAsync(stateManager.SettingState);

        var loaded = Get<IStateManager>(host.BuildServices()).SettingState;

        Assert.Equal(LanguageEnum.EN, loaded.Language);
        Assert.Equal(RegionEnum.Overseas, loaded.Region);
        // The saved staging list survives unchanged.
        Assert.Equal("[\"http://127.0.0.1:4\"]", loaded.StagingBaseurls);
        // The production list comes back as the configured backend URL from the host's arguments,
        // not the saved value, so configuration wins over the file.
        Assert.Equal($"[\"{host.BaseUrl}\"]", loaded.ProductionBaseurls);
    }
}

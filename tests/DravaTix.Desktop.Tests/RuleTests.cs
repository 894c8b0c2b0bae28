/*
 * Pins the rules the user tasks rely on: which node stays selected when a refresh replaces the
 * list, how the three paid-time counters round and cap, and which passwords registration accepts.
 * Each test starts a fresh backend and works through view models and on-screen notices, signing in
 * first except for the password test.
 */
using Avalonia.Headless.XUnit;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.ViewModels.Common.VipDuration;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Managers;
using static DravaTix.Desktop.Tests.TestHost;

namespace DravaTix.Desktop.Tests;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class RuleTests
{
    [AvaloniaFact]
    public async Task ARefreshKeepsASelectedCountryThatStaysAndOtherwiseFallsBackToSmartConnect()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var server = Shown<ServerViewModel>(window);
        var stateManager = Get<IStateManager>(services);
        var serverState = stateManager.ServerState;
        await WaitFor(() => server.CurrentSelectedNode is { IsSmartConnect: true });

        // Selecting a country expands it; the test waits for its server rows.
        server.CurrentSelectedNode = serverState.Nodes.First(node => node.Country == "Japan");
        await WaitFor(() => serverState.Nodes.Any(node => node.IsServer && node.Country == "Japan"));
        // The region is changed in the settings only, so the refresh itself must apply it.
        stateManager.SettingState.Region = RegionEnum.China;
        await server.RefreshNodesAsync();
        // Japan is also in the China list, so the selection becomes the new list's Japan country
        // row, not a stale server row.
        Assert.True(serverState.CurrentSelectedNode is { Country: "Japan", IsServer: false });
        Assert.Contains(serverState.CurrentSelectedNode, serverState.Nodes);
        // The China list puts Hong Kong right after Smart Connect.
        Assert.Equal("Hong Kong", serverState.Nodes[1].Country);

        server.CurrentSelectedNode = serverState.Nodes.First(node => node.Country == "Hong Kong");
        await WaitFor(() => serverState.Nodes.Any(node => node.IsServer && node.Country == "Hong Kong"));
        stateManager.SettingState.Region = RegionEnum.Overseas;
        await server.RefreshNodesAsync();
        // Hong Kong is absent from the Overseas list, so the selection falls back to Smart
        // Connect.
        Assert.Same(serverState.SmartConnectNode, serverState.CurrentSelectedNode);
        Assert.DoesNotContain(serverState.Nodes, node => node.Country == "Hong Kong");
    }

    [AvaloniaFact]
    public async Task CountersShowAStartedMinuteAndCapDaysAt999()
    {
        await using var host = await StartAsync();
        var (services, _) = await host.StartSignedIn();
        var userState = Get<IStateManager>(services).UserState;
        var vipDuration = Get<VipDurationViewModel>(services);
        // The counters are read in order: days, hours, minutes.
        string[] Counters() => [vipDuration.FirstVipDurationCounter.DisplayValue, vipDuration.SecondVipDurationCounter.DisplayValue, vipDuration.ThirdVipDurationCounter.DisplayValue];
        // The helper waits for the counters to be shown, sets the paid time on the backend and
        // toggles sign-in to force a reload.
        async Task Reload(TimeSpan vip, TimeSpan svip)
        {
            await WaitFor(() => vipDuration.ShowControl);
            host.Store.GivePaidTime(userState.Token!, vip, svip);
            userState.IsAuthenticated = false;
            userState.IsAuthenticated = true;
        }

        // Thirty seconds of VIP time shows "00", "00", "01", so a started minute counts as one,
        // and the VIP text is used.
        await Reload(TimeSpan.FromSeconds(30), TimeSpan.Zero);
        await WaitFor(() => Counters()[2] == "01");
        Assert.Equal(["00", "00", "01"], Counters());
        Assert.Equal(Text("VipDurationContent_Text"), vipDuration.RemainingVIPText);

        // 1200 days of SVIP time shows "999" in the days counter, the cap, together with the SVIP
        // text.
        await Reload(TimeSpan.Zero, TimeSpan.FromDays(1200));
        await WaitFor(() => Counters()[0] == "999");
        Assert.Equal(Text("SVipDurationContent_Text"), vipDuration.RemainingVIPText);
    }

    [AvaloniaFact]
    public async Task PasswordsNeed8To16CharactersWithoutSpaces()
    {
        await using var host = await StartAsync();
        var (services, window) = host.StartApp();
        var register = Shown<RegisterViewModel>(window);
        // Both fields get the same password, so only the length and space rules decide the notice.
        async Task<string?> Register(string password)
        {
            register.Password = register.ConfirmPassword = password;
            await register.OnRegisterClicked();
            return Notice(window);
        }

        // Three spaces give the general failure notice, not the space notice.
        Assert.Equal(Text("MessageUserRegisterFailure_Text"), await Register("   "));
        Assert.Equal(Text("MessageUserRegisterPassContainsSpace_Text"), await Register("pass word1"));
        // Seven characters is too short.
        Assert.Equal(Text("MessageUserRegisterPassInvalidLength_Text"), await Register("passwd7"));
        // Seventeen characters is too long, while the 16-character password below is accepted.
        Assert.Equal(Text("MessageUserRegisterPassInvalidLength_Text"), await Register("password-is-17chx"));
        Assert.Equal(Text("MessageUserRegisterSuccess_Text"), await Register("password-is-16ch"));
    }
}

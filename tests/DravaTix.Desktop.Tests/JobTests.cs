/*
 * Drives whole user tasks through the real view models and main window on the headless Avalonia
 * platform. The tasks are registering, language and region choice, API status, the server list,
 * the profile, account and email pages, update checks and the paid-time counters. Each test starts
 * a backend with StartAsync and usually signs in with StartSignedIn. It then switches pages
 * through IWindowState and reads the resulting view model from the window's PageHost. Notices are
 * compared as localized text of the last notification card, and WaitFor pumps the UI dispatcher
 * until asynchronous work shows its result.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.States;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.ViewModels.Common.VipDuration;
using DravaTix.Desktop.ViewModels.Dialogs;
using DravaTix.Desktop.ViewModels.Pages.Account;
using DravaTix.Desktop.ViewModels.Pages.Settings;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Proxies;
using ZalvaviaVPNLite.Core.States;
using static DravaTix.Desktop.Tests.TestHost;

namespace DravaTix.Desktop.Tests;

/// <summary>
/// One test a job, through the view models as the app joins them, against the stand-in.
/// </summary>
public class JobTests
{
    [AvaloniaFact]
    public async Task RegisteringSignsInAndOpensTheServerPage()
    {
        await using var host = await StartAsync();
        // StartSignedIn registers with "password1" and already asserts authentication, so this
        // test checks where that leaves the app.
        var (services, window) = await host.StartSignedIn();

        Assert.Equal(PageName.Server, Get<IWindowState>(services).CurrentPage);
        // The backend's AccountStore knows the token the client now holds.
        Assert.NotNull(host.Store.Find(Get<IStateManager>(services).UserState.Token));
        Assert.Equal(Text("MessageUserRegisterSuccess_Text"), Notice(window));
    }

    [AvaloniaFact]
    public async Task MismatchedPasswordsAreRefusedWithoutARequest()
    {
        await using var host = await StartAsync();
        var (services, window) = host.StartApp();
        var register = Shown<RegisterViewModel>(window);
        register.Password = "password1";
        // The two passwords differ by one character, so registration stops at the mismatch check
        // and the user stays signed out.
        register.ConfirmPassword = "password2";

        await register.OnRegisterClicked();

        Assert.False(Get<IStateManager>(services).UserState.IsAuthenticated);
        Assert.Equal(Text("MessageUserRegisterPassNotMatch_Text"), Notice(window));
    }

    [AvaloniaFact]
    public async Task ChoosingTheOtherLanguageRelabelsTheRegisterPageAndSavesIt()
    {
        await using var host = await StartAsync();
        var (services, window) = host.StartApp();
        var register = Shown<RegisterViewModel>(window);
        // The label starts in the app's default language.
        Assert.Equal("注册", register.SignUpText);

        // The selection is cleared first, so ToggleLanguage has to switch languages with no
        // current selection.
        register.SelectedLanguage = null!;
        register.ToggleLanguage();

        // The relabel is not immediate, so the test waits for it; the visible buttons are then
        // checked in English as well.
        await WaitFor(() => register.SignUpText == "Sign up");
        Assert.EndsWith("language-en.svg", register.LanguageIconPath);
        var buttons = window.GetVisualDescendants().OfType<Button>().Select(button => button.Content).ToList();
        Assert.Contains("Back", buttons);
        Assert.Contains("Check API status", buttons);
        // A fresh container reads English from the settings folder, which shows the choice was
        // saved.
        Assert.Equal(LanguageEnum.EN, Get<IStateManager>(host.BuildServices()).SettingState.Language);
    }

    [AvaloniaFact]
    public async Task ApiStatusProbesEachBaseUrlAndCopiesTheTable()
    {
        await using var host = await StartAsync();
        var (services, window) = host.StartApp();
        // Opening the page starts the probes, and the arguments configure one base URL, so one row
        // is expected.
        var apiStatus = Show<APIStatusViewModel>(services, window, PageName.APIStatus);

        await WaitFor(() => apiStatus.ApiStatusList.Count == 1);
        var row = apiStatus.ApiStatusList[0];
        // Both the GET and POST probes answer "OK", with non-negative timings.
        Assert.Equal(("1", "OK", "OK"), (row.ApiName, row.GetStatus, row.PostStatus));
        Assert.True(row.GetSpeedMs >= 0 && row.PostSpeedMs >= 0);

        // The copied text starts with the header label, and its second line, the first data row,
        // holds the probe results.
        await apiStatus.CopyStatusAsync(window);
        var copied = await window.Clipboard!.TryGetTextAsync();
        Assert.StartsWith(apiStatus.APINametxt, copied);
        Assert.Contains("OK", copied!.Split('\n')[1]);
    }

    [AvaloniaFact]
    public async Task TheServerListLoadsRefreshesAndExpandsOneCountryAtATime()
    {
        await using var host = await StartAsync();
        var changedOffTheUiThread = false;
        // The handler is attached before sign-in so the first node load is covered; the |= keeps
        // the flag true once any ServerState change arrives off the UI thread.
        var (services, window) = await host.StartSignedIn(services => ((INotifyPropertyChanged)Get<IServerState>(services))
            .PropertyChanged += (_, _) => changedOffTheUiThread |= !Dispatcher.UIThread.CheckAccess());
        var server = Shown<ServerViewModel>(window);
        var serverState = Get<IServerState>(services);
        // The first load ends with Smart Connect selected.
        await WaitFor(() => server.CurrentSelectedNode is { IsSmartConnect: true });
        Assert.Equal("Smart Connect", serverState.Nodes[0].Name);
        Assert.False(changedOffTheUiThread);

        await server.RefreshNodesAsync();
        Assert.Equal(Text("MessageRefreshNodesSuccess_Text"), Notice(window));

        // The command's Execute result is subscribed so that the expansion actually runs.
        server.ToggleCountryExpansionCommand.Execute("Japan").Subscribe();
        var japan = serverState.Nodes.IndexOf(serverState.Nodes.First(node => node.Country == "Japan"));
        // Expanding inserts Japan's two server rows directly after its country row, and the row's
        // icon switches to ChevronDown.
        Assert.Equal(["Japan", "Japan"], serverState.Nodes.Skip(japan + 1).TakeWhile(node => node.IsServer).Select(node => node.Country));
        Assert.Equal("ChevronDown", serverState.Nodes[japan].ExpandIconKind);

        // Expanding Germany collapses Japan, so only Germany's two rows remain and Japan's icon
        // returns to ChevronRight.
        server.ToggleCountryExpansionCommand.Execute("Germany").Subscribe();
        Assert.Equal(["Germany", "Germany"], serverState.Nodes.Where(node => node.IsServer).Select(node => node.Country));
        Assert.Equal("ChevronRight", serverState.Nodes[japan].ExpandIconKind);

        // Toggling the open country again collapses it, leaving no server rows at all.
        server.ToggleCountryExpansionCommand.Execute("Germany").Subscribe();
        Assert.DoesNotContain(serverState.Nodes, node => node.IsServer);
    }

    [AvaloniaFact]
    public async Task AnUnreachableBackendGivesTheFailureNoticeOnRefresh()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        // The backend stops after sign-in, so the refresh request fails.
        await host.DisposeAsync();

        await Shown<ServerViewModel>(window).RefreshNodesAsync();

        Assert.Equal(Text("MessageNetworkFailure_Text"), Notice(window));
    }

    [AvaloniaFact]
    public async Task ChoosingARegionSavesItAndReloadsItsNodesOnTheServerPage()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var serverState = Get<IServerState>(services);
        // The default region's list, which has Germany, must be loaded before switching, or the
        // later checks could pass on the first load.
        await WaitFor(() => serverState.Nodes.Any(node => node.Country == "Germany"));
        var region = Show<RegionViewModel>(services, window, PageName.Region);

        // Setting the selected rule alone saves the region, returns to the server page and reloads
        // the nodes.
        region.SelectedRegionRule = region.RegionRules.First(rule => rule.Value == (int)RegionEnum.China);

        Assert.Equal(PageName.Server, Get<IWindowState>(services).CurrentPage);
        await WaitFor(() => serverState.Nodes.Any(node => node.Country == "Hong Kong"));
        Assert.DoesNotContain(serverState.Nodes, node => node.Country == "Germany");
        // The reloaded China list drops Germany, and the selection falls back to Smart Connect.
        Assert.Same(serverState.SmartConnectNode, serverState.CurrentSelectedNode);
        Assert.Equal(RegionEnum.China, Get<IStateManager>(host.BuildServices()).SettingState.Region);
    }

    [AvaloniaFact]
    public async Task ProfileCopiesTheIdSwitchesAdvancedModeAndSignsOut()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var profile = Show<ProfileViewModel>(services, window, PageName.Profile);
        var windowState = Get<IWindowState>(services);
        var userState = Get<IStateManager>(services).UserState;

        // The copy action puts the user's ExternalId on the clipboard.
        await profile.OnCopyClicked(window);
        Assert.Equal(userState.User.ExternalId, await window.Clipboard!.TryGetTextAsync());

        // EnableTun sets the AppState flag, installs the TunAdapter and navigates back to the
        // server page, so the profile page is reopened before DisableTun.
        await profile.EnableTun();
        Assert.True(AppState.IsTunEnabled && Get<TunAdapter>(services).IsInstalled);
        Assert.Equal(PageName.Server, windowState.CurrentPage);
        profile = Show<ProfileViewModel>(services, window, PageName.Profile);
        profile.DisableTun();
        Assert.False(AppState.IsTunEnabled);
        Assert.Equal(PageName.Server, windowState.CurrentPage);

        // The token is kept before signing out, so the backend can afterwards be checked for
        // dropping that session.
        var token = userState.Token;
        await profile.OnSignOutClicked();
        Assert.Equal(PageName.Login, windowState.CurrentPage);
        Assert.False(userState.IsAuthenticated);
        Assert.Null(host.Store.Find(token));
    }

    [AvaloniaFact]
    public async Task BackAfterSigningOutStaysOnTheRegisterPage()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        await Show<ProfileViewModel>(services, window, PageName.Profile).OnSignOutClicked();

        // Back is clicked by its localized label, like a user would click it.
        Click(window, Text("Back_Text"));

        Assert.IsType<RegisterViewModel>(Shown<object>(window));
        // The register view model stays shown while the window state reports the Login page.
        Assert.Equal(PageName.Login, Get<IWindowState>(services).CurrentPage);
    }

    [AvaloniaFact]
    public async Task AccountShowsAVerifiedEmailAndOtherwiseLeadsToVerifyIt()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var account = Show<AccountViewModel>(services, window, PageName.Account);
        var windowState = Get<IWindowState>(services);
        var user = Get<IStateManager>(services).UserState.User;
        // A fresh user has no verified email, so the view offers the email page and GoToEmail
        // opens it.
        await WaitFor(() => account.EmailView == Text("PageEmail_Text"));

        account.GoToEmailCommand.Execute(null);
        Assert.Equal(PageName.Email, windowState.CurrentPage);

        // The page is reopened because the previous command navigated away from it.
        account = Show<AccountViewModel>(services, window, PageName.Account);
        // Changing the user model in place updates the view; IsEnabledVerify turning true marks
        // that update.
        user.Email = "user@mail.example";
        user.IsEmailVerified = true;
        await WaitFor(() => account.IsEnabledVerify);
        Assert.Equal($"{Text("AccountEmail_Text")}: user@mail.example", account.EmailView);
        account.GoToEmailCommand.Execute(null);
        // With a verified email, GoToEmail stays on the account page.
        Assert.Equal(PageName.Account, windowState.CurrentPage);
    }

    [AvaloniaFact]
    public async Task VerifyEmailSendsTheAddressAndWarnsOnAMalformedOne()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var verifyEmail = Show<VerifyEmailViewModel>(services, window, PageName.Email);
        var userState = Get<IStateManager>(services).UserState;

        // An address with no dot after the @ is expected to be refused with the format notice.
        verifyEmail.Email = "user@mail";
        await verifyEmail.OnSendClicked();
        Assert.Equal(Text("MessageEmailFormatIncorrect_Text"), Notice(window));

        verifyEmail.Email = "user@mail.example";
        await verifyEmail.OnSendClicked();
        Assert.Equal(Text("MessageSendEmailSuccess_Text"), Notice(window));
        // The backend stores the address for this token, the user model gets it too, and the page
        // stays on email verification.
        Assert.Equal("user@mail.example", host.Store.GetEmail(userState.Token!));
        Assert.Equal("user@mail.example", userState.User.Email);
        Assert.IsType<VerifyEmailViewModel>(Shown<object>(window));

        // Marking the email verified alone moves the window to the account page.
        userState.User.IsEmailVerified = true;
        await WaitFor(() => Get<IWindowState>(services).CurrentPage == PageName.Account);
    }

    [AvaloniaFact]
    public async Task UpdateCheckSaysUpToDate()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();

        // The backend's default versions give the up-to-date notice.
        await Show<SettingsViewModel>(services, window, PageName.Settings).CheckForVersionUpdateAsync();

        Assert.Equal(Text("MessageVersionUpToDate_Text"), Notice(window));
    }

    [AvaloniaFact]
    public async Task AForcedUpdateOpensADialogThatCannotBeClickedAway()
    {
        // The newest and the lowest supported version are the same, which the app is expected to
        // treat as a forced update.
        await using var host = await StartAsync("--CheckVersion:NewestVersion=2.0.0", "--CheckVersion:LowestSupportedVersion=2.0.0");
        var (services, window) = await host.StartSignedIn();

        await Show<SettingsViewModel>(services, window, PageName.Settings).CheckForVersionUpdateAsync();

        // The dialog opens asynchronously on the host named "Window", and its view model is the
        // content's DataContext.
        await WaitFor(() => DialogHost.IsDialogOpen("Window"));
        var dialog = (UpdateVersionDialogViewModel)((Control)DialogHost.GetDialogSession("Window")!.Content!).DataContext!;
        Assert.Equal(("2.0.0", $"{host.BaseUrl}/download/0", true), (dialog.Version, dialog.DownloadUrl, dialog.ForceUpdate));
        // The main window's DialogHost named "Dialog" refuses click-away while the forced dialog
        // is open.
        Assert.False(window.FindControl<DialogHost>("Dialog")!.CloseOnClickAway);
        // The dialog is closed so it does not outlive the test.
        DialogHost.Close("Window");
    }

    [AvaloniaFact]
    public async Task AnUnpaidAccountSeesTheExpiredView()
    {
        await using var host = await StartAsync();
        var (services, _) = await host.StartSignedIn();
        var vipDuration = Get<VipDurationViewModel>(services);

        // A fresh registration has no paid time, so the expired view shows.
        await WaitFor(() => vipDuration.ShowExpiredView);
        Assert.True(vipDuration.ShowControl);
        Assert.False(Get<IStateManager>(services).UserState.User.IsVIP);
    }

    [AvaloniaFact]
    public async Task SvipTimeShowsInTheCountersWithItsLabels()
    {
        await using var host = await StartAsync();
        var (services, _) = await host.StartSignedIn();
        var userState = Get<IStateManager>(services).UserState;
        var vipDuration = Get<VipDurationViewModel>(services);
        // The test waits for the expired state first, so the change after the reload is a real
        // change.
        await WaitFor(() => vipDuration.ShowExpiredView);

        // The account gets no VIP time and 2 days 3 hours 4 minutes 30 seconds of SVIP time.
        host.Store.GivePaidTime(userState.Token!, TimeSpan.Zero, new TimeSpan(2, 3, 4, 30));
        userState.IsAuthenticated = false;
        // Toggling IsAuthenticated off and on makes the app reload the user and its paid time.
        userState.IsAuthenticated = true;

        await WaitFor(() => !vipDuration.ShowExpiredView);
        // The counters show days, hours and minutes as two digits: "02", "03" and "04".
        Assert.Equal(["02", "03", "04"], new[] { vipDuration.FirstVipDurationCounter, vipDuration.SecondVipDurationCounter, vipDuration.ThirdVipDurationCounter }.Select(counter => counter.DisplayValue));
        Assert.Equal(Text("SVipDurationContent_Text"), vipDuration.RemainingVIPText);
        Assert.Equal(Text("NewVipLabel_Text"), vipDuration.VIPRemainingLabel);
        // SVIP time gives the SVIP texts and counts as VIP as well.
        Assert.True(userState.User.IsSVIP && userState.User.IsVIP);
    }
}

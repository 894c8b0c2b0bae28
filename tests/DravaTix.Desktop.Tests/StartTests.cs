/*
 * Checks the app's start-up and tray behaviour in the headless window. The app starts signed out
 * on the register page. From the tray, the window can be hidden and restored, Smart Connect
 * selected, and an exit is confirmed before closing.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.Views;
using DravaTix.Desktop.Views.Dialogs;
using ZalvaviaVPNLite.Core.States;
using static DravaTix.Desktop.Tests.TestHost;

namespace DravaTix.Desktop.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task TheAppStartsSignedOutOnTheRegisterPage()
    {
        await using var host = await StartAsync();
        var (_, window) = host.StartApp();

        // The window's PageHost holds the page's view model, and exactly one RegisterView is
        // rendered inside it.
        var page = window.FindControl<ContentControl>("PageHost")!;
        Assert.IsType<RegisterViewModel>(page.Content);
        Assert.Single(page.GetVisualDescendants().OfType<RegisterView>());
    }

    [AvaloniaFact]
    public async Task TheTrayHidesRestoresSmartConnectsAndAsksBeforeExit()
    {
        await using var host = await StartAsync();
        var (services, window) = await host.StartSignedIn();
        var app = Get<AppViewModel>(services);
        var serverState = Get<IServerState>(services);
        await WaitFor(() => serverState.SmartConnectNode is not null);
        // A node other than Smart Connect is selected, so the later tray click visibly changes the
        // selection.
        serverState.CurrentSelectedNode = serverState.Nodes[1];

        app.OnTrayMinimizeClientClick();
        await WaitFor(() => !window.IsVisible);
        // The Smart Connect tray action also shows the hidden window again.
        app.OnSmartConnectClick();
        await WaitFor(() => window.IsVisible);
        Assert.Same(serverState.SmartConnectNode, serverState.CurrentSelectedNode);

        app.OnTrayMinimizeClientClick();
        await WaitFor(() => !window.IsVisible);
        // Exiting from the tray shows the window and opens the exit dialog instead of closing at
        // once.
        app.OnTrayExitClick();
        await WaitFor(() => window.IsVisible && DialogHost.IsDialogOpen("Window"));
        Assert.IsType<ExitDialogView>(DialogHost.GetDialogSession("Window")!.Content);
    }
}

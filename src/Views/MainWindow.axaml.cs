/*
 * The main window hosts the current page and follows IWindowState. Its constructor resolves the
 * window state, the app view model and the VIP duration view model, registers the window as the
 * notification host and subscribes to state changes. Each change is posted to the UI thread and
 * then either swaps the view model in PageHost or hides or shows the window. The back and
 * navigation buttons all go through SetCurrentPage, so every page switch takes that same path.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using DravaTix.Desktop.ViewModels;
using DravaTix.Desktop.ViewModels.Common.VipDuration;
using DravaTix.Desktop.ViewModels.Pages.Account;
using DravaTix.Desktop.ViewModels.Pages.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DravaTix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// This version has no sign-in page, so Login shows Register; Routing and Language have no page.
    /// </summary>
    private static readonly Dictionary<PageName, Type> PageViewModels = new()
    {
        [PageName.Login] = typeof(RegisterViewModel),
        [PageName.Register] = typeof(RegisterViewModel),
        [PageName.Server] = typeof(ServerViewModel),
        [PageName.Profile] = typeof(ProfileViewModel),
        [PageName.Account] = typeof(AccountViewModel),
        [PageName.Email] = typeof(VerifyEmailViewModel),
        [PageName.Settings] = typeof(SettingsViewModel),
        [PageName.Region] = typeof(RegionViewModel),
        [PageName.APIStatus] = typeof(APIStatusViewModel)
    };

    private readonly IServiceProvider _services;
    private readonly IWindowState _windowState;

    public MainWindow(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        _windowState = services.GetRequiredService<IWindowState>();
        DataContext = services.GetRequiredService<AppViewModel>();
        VipDurationPanel.DataContext = services.GetRequiredService<VipDurationViewModel>();
        services.GetRequiredService<INotificationService>().SetNotificationManager(this);

        // Posting to the dispatcher lets the state change from any thread; changes to other
        // properties are ignored.
        _windowState.PropertyChanged += (_, e) => Dispatcher.UIThread.Post(() =>
        {
            if (e.PropertyName == nameof(IWindowState.CurrentPage)) ShowPage(_windowState.CurrentPage);
            else if (e.PropertyName == nameof(IWindowState.IsMinimizedToTray)) ShowOrHide();
        });
    }

    /// <summary>
    /// A null page, or one with no table entry, sets PageHost.Content to null and leaves the page
    /// empty.
    /// </summary>
    private void ShowPage(PageName? page)
    {
        // The page table's view models are transient, so each visit builds the page anew.
        var viewModel = page is { } name && PageViewModels.TryGetValue(name, out var type)
            ? _services.GetRequiredService(type)
            : null;
        // A forced update can't be dismissed by clicking away.
        if (viewModel is SettingsViewModel settings)
            settings.PreventCloseDialog += (_, _) => Dialog.CloseOnClickAway = false;
        PageHost.Content = viewModel;
    }

    /// <summary>
    /// Activate brings the window to the front after it is shown from the tray.
    /// </summary>
    private void ShowOrHide()
    {
        if (_windowState.IsMinimizedToTray)
        {
            Hide();
            return;
        }

        Show();
        Activate();
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        // The top of the history is the current page.
        if (_windowState.PageHistory.Count < 2) return;
        // Example: with history Server then Profile on top, Profile is popped and Server is shown.
        // Passing false keeps Server from being pushed a second time.
        _windowState.PageHistory.Pop();
        _windowState.SetCurrentPage(_windowState.PageHistory.Peek(), false);
    }

    /// <summary>
    /// Pushed onto the history, so Back can return from here.
    /// </summary>
    private void OnServerClick(object? sender, RoutedEventArgs e) => _windowState.SetCurrentPage(PageName.Server);

    private void OnProfileClick(object? sender, RoutedEventArgs e) => _windowState.SetCurrentPage(PageName.Profile);
}

/*
 * Shows the signed-in user's email state on the account page and opens the email page when the
 * address is not yet verified. Each change to the user's email is posted to the UI thread, where
 * it rebuilds EmailView and IsEnabledVerify.
 */
using System.Windows.Input;
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.States;
using ReactiveUI;
using System;
using Avalonia.Threading;

namespace DravaTix.Desktop.ViewModels;

public class AccountViewModel : AuthenticatedPageViewModel
{
    private readonly IStateManager _stateManager;
    private bool _isEnabledVerify;
    private string _emailView;

    public ICommand GoToEmailCommand { get; }

    public AccountViewModel(IStateManager stateManager, IWindowState windowState) : base(PageName.Account, stateManager, windowState)
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        GoToEmailCommand = ReactiveCommand.Create(GoToEmail);

        // WhenAnyValue also emits the current value on subscribe, so the view is filled once at
        // start. Updates are posted to the UI thread because the change may arrive from another
        // thread.
        this.WhenAnyValue(vm => vm._stateManager.UserState.User.Email)
            .Subscribe(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    this.updateEmailView();
                });
            });
       
    }

    public bool IsEnabledVerify
    {
        get => _isEnabledVerify;
        set => this.RaiseAndSetIfChanged(ref _isEnabledVerify, value);
    }

    public string EmailView
    {
        get => _emailView;
        set => this.RaiseAndSetIfChanged(ref _emailView, value);
    }

    public void GoToEmail()
    {
        if (!_stateManager.UserState.User.IsEmailVerified)
            WindowState.SetCurrentPage(PageName.Email, true);
    }

    /// <summary>
    /// Shows "label: address" only when the email is non-blank and verified, and otherwise shows
    /// the prompt text. IsEnabledVerify is true in exactly that same case.
    /// </summary>
    public void updateEmailView()
    {
        EmailView = !string.IsNullOrWhiteSpace(_stateManager.UserState.User.Email) && _stateManager.UserState.User.IsEmailVerified == true 
            ? LocalizationManager.GetLocalizedString("AccountEmail_Text") + ": " + _stateManager.UserState.User.Email 
            : LocalizationManager.GetLocalizedString("PageEmail_Text");

        IsEnabledVerify = !(string.IsNullOrWhiteSpace(_stateManager.UserState.User.Email) || _stateManager.UserState.User.IsEmailVerified != true);
    }

}

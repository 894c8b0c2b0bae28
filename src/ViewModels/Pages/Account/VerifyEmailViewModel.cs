/*
 * Lets the user submit an email address for verification and leaves the page once that address is
 * verified. OnSendClicked checks the text locally, calls the auth manager with the configured app
 * id and, on success, writes the address into the shared user state. A reactive subscription set
 * up in the constructor watches that state's Email and IsEmailVerified, and it switches the window
 * to the Account page when verification is seen while this page is showing. IsSendingEmail is true
 * from the moment validation passes until the request finishes, fails or throws.
 */
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using ZalvaviaVPNLite.Core.Extensions;
using ZalvaviaVPNLite.Core.Managers;
using Microsoft.Extensions.Options;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using DravaTix.Desktop.ViewModels.Pages.Settings.Abstractions;
using ReactiveUI;
using System;
using System.Threading.Tasks;

namespace DravaTix.Desktop.ViewModels.Pages.Account;

public class VerifyEmailViewModel : SettingPageViewModel
{
    private readonly AppSettings _appSettings;
    private readonly IAuthManager _authManager;
    private readonly IStateManager _stateManager;
    private readonly INotificationService _notificationService;
    private string _email;
    private bool _isSendingEmail;

    public VerifyEmailViewModel(IAuthManager authManager, IStateManager stateManager, IWindowState windowState, IAppManager appManager,
        INotificationService notificationService, IOptions<AppSettings> appSettings)
        : base(PageName.Email, stateManager, windowState, appManager, notificationService)
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _authManager = authManager ?? throw new ArgumentNullException(nameof(authManager));
        // Seeds the editable address from the stored one; a null or whitespace-only stored address
        // becomes empty, so sending is refused until the user types one.
        _email = !string.IsNullOrWhiteSpace(_stateManager.UserState.User.Email) ? _stateManager.UserState.User.Email : String.Empty;
        // Options are read once here, so the app id used by every send is fixed for this instance.
        _appSettings = appSettings.Value;
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));

        // If email changed to verified, navigate back to Account
        this.WhenAnyValue(vm => vm._stateManager.UserState.User.Email, vm => vm._stateManager.UserState.User.IsEmailVerified).Subscribe(
                             _ =>
                             {
                                 // The subscription fires on the first value and on every Email or
                                 // IsEmailVerified change. Navigation is posted to the UI thread and
                                 // only happens while Email is the current page.
                                 Dispatcher.UIThread.Post(() =>
                                 {
                                     if (_stateManager.UserState.User.IsEmailVerified)
                                     {
                                         if (WindowState.CurrentPage is PageName.Email)
                                         {
                                             WindowState.SetCurrentPage(PageName.Account, true);
                                         }
                                     }
                                 });
                             });
    }
    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }
    public bool IsSendingEmail
    {
        get => _isSendingEmail;
        set => this.RaiseAndSetIfChanged(ref _isSendingEmail, value);
    }
    public async Task OnSendClicked()
    {
        // Empty input and malformed input get the same format warning, and no request is sent for
        // either.
        if (string.IsNullOrWhiteSpace(Email))
        {
            NotificationService.Notify("MessageEmailFormatIncorrect_Text", NotificationType.Warning);
            return;
        }
        if (!IsValidEmail(Email))
        {
            NotificationService.Notify("MessageEmailFormatIncorrect_Text", NotificationType.Warning);
            return;
        }

        IsSendingEmail = true;

        try
        {
            //email api
            var result = await _authManager.VerifyEmailAsync(Email, _appSettings.AppId);

            // A false Data means the server refused or the call failed; the busy flag is cleared
            // before the early return.
            if (!result.Data)
            {
                IsSendingEmail = false;

                if (result.Message == "MessageNetworkFailure_Text")
                {
                    _notificationService.Notify(result.Message, NotificationType.Error);
                    return;
                }

                // Shows the server's message key when there is one, otherwise the generic failure
                // key.
                _notificationService.Notify(result.Message ?? "MessageSendEmailFailure_Text", NotificationType.Error);
                return;
            }

            // Updating the shared Email triggers the constructor's subscription, but navigation
            // still waits until IsEmailVerified becomes true.
            _stateManager.UserState.User.Email = Email;

            NotificationService.Notify("MessageSendEmailSuccess_Text", NotificationType.Success);
        }
        catch (Exception)
        {
            // Any exception from the request is reported as the generic send failure instead of
            // reaching the caller.
            NotificationService.Notify("MessageSendEmailFailure_Text", NotificationType.Error);
        }
        finally
        {
            // Runs on every path, including the early returns above, so the busy state never stays
            // set.
            IsSendingEmail = false;
        }
    }
    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        try
        {
            string pattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
            return System.Text.RegularExpressions.Regex.IsMatch(email, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return false;
        }
    }
}

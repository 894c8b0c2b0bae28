/*
 * A registration page view model: it checks the two password fields, calls the auth manager to
 * register, then saves the chosen language and opens the server page. The language list is built
 * from every LanguageEnum value with localized names, and its selection is shared with the setting
 * state. A subscription to that state's language posts UpdateRegisterTexts to the UI thread, which
 * reloads all labels and rebuilds the list. The _isUpdatingLanguages flag keeps that rebuild from
 * writing a selection back into the settings through the SelectedLanguage setter.
 */
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Extensions;
using ZalvaviaVPNLite.Core.Helpers;
using ZalvaviaVPNLite.Core.Managers;
using Avalonia.Controls.Notifications;
using DravaTix.Desktop.Converters;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.Models;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using Microsoft.Extensions.Options;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Threading;

namespace DravaTix.Desktop.ViewModels;

public class RegisterViewModel : PageViewModel
{
    private readonly IAuthManager _authManager;
    private readonly INotificationService _notificationService;
    private readonly IWindowState _windowState;
    private readonly ZalvaviaVPNLite.Core.Managers.IStateManager _stateManager;
    private readonly ZalvaviaVPNLite.Core.Managers.IAppManager _appManager;
    private readonly AppSettings _appSettings;

    /// <summary>
    /// All injected services except the options are null-checked. The settings value is read once
    /// here and kept for the life of the view model.
    /// </summary>
    public RegisterViewModel(IAuthManager authManager, INotificationService notificationService,
        IWindowState windowState, ZalvaviaVPNLite.Core.Managers.IStateManager stateManager, ZalvaviaVPNLite.Core.Managers.IAppManager appManager, IOptions<AppSettings> appSettings) : base(
        PageName.Register)
    {
        _authManager = authManager ?? throw new ArgumentNullException(nameof(authManager));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _windowState = windowState ?? throw new ArgumentNullException(nameof(windowState));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _appManager = appManager ?? throw new ArgumentNullException(nameof(appManager));
        _appSettings = appSettings.Value;

// One item per enum value, in declaration order: the item value is the enum cast to int, and the
// text comes from that value's translation key.
var localizedLanguages =
    new ObservableCollection<ListBoxItemData>(
        Enum.GetValues<LanguageEnum>().Select(
        lang => new ListBoxItemData((int)lang, LocalizationManager.GetLocalizedString(lang.GetTranslationKey()))));

        _languages = localizedLanguages;

        // The saved language picks the starting item. If no item matches, the first item is used
        // instead.
        _selectedLanguage = _languages.Where(
            lang => lang.Value == (int)_stateManager.SettingState.Language).FirstOrDefault() ??
                            _languages.First();
        // WhenAnyValue also emits the current value on subscribe, so one UpdateRegisterTexts is
        // queued at once. Later changes to the language, including those made by SelectedLanguage
        // and UpdateSettingAsyncFrmRegister, queue another. Posting keeps the label updates on the
        // UI thread whatever thread changed the setting.
        this.WhenAnyValue(vm => vm._stateManager.SettingState.Language).Subscribe(
            _ => { Dispatcher.UIThread.Post(() => { UpdateRegisterTexts(); this.RaisePropertyChanged(nameof(LanguageIconPath)); }); });

        // Runs synchronously so the labels are filled before the view first binds, ahead of the
        // posted update.
        UpdateRegisterTexts();
    }

    #region Private members

    private string _password = string.Empty;

    private string _confirmPassword = string.Empty;

    private bool _isRegistering;

    private ObservableCollection<ListBoxItemData> _languages;

    /// <summary>
    /// True only during the list swap in UpdateRegisterTexts; checked by the SelectedLanguage
    /// setter.
    /// </summary>
    private bool _isUpdatingLanguages;

    private string _registerTitle = string.Empty;

    private string _registerContent = string.Empty;

    private string _passwordText = string.Empty;

    private string _referralCode = string.Empty;

    private string _referralCodeText = string.Empty;

    private string _confirmPasswordText = string.Empty;

    private string _signUpText = string.Empty;

    private string _alreadyHaveAccountText = string.Empty;

    private string _signInText = string.Empty;

    private string _languageText = string.Empty;

    private string _checkAPIStatusText = string.Empty;

    private string _regiontxt = string.Empty;

    private string _regionInfotxt = string.Empty;

    private string _regionInfoaddtxt = string.Empty;

    private string _overseasUser = string.Empty;

    private bool _isOverseasRegion;
    private bool _isFirstTimeRegion;

    #endregion

    #region Public members
    public string Password
    {
        get { return _password;  }
        set { this.RaiseAndSetIfChanged(ref _password,value); }
    }

    public string ConfirmPassword
    {
        get { return _confirmPassword; }
        set { this.RaiseAndSetIfChanged(ref _confirmPassword, value); }
    }

    public bool IsRegistering
    {
        get => _isRegistering;
        set => this.RaiseAndSetIfChanged(ref _isRegistering, value);
    }

    public ObservableCollection<ListBoxItemData> Languages
    {
        get => _languages;
        set => this.RaiseAndSetIfChanged(ref _languages, value);
    }

    private ListBoxItemData _selectedLanguage;

    public ListBoxItemData SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Writes are ignored while UpdateRegisterTexts swaps the Languages collection. This
            // stops the list control from pushing a transient selection back into the settings.
            // A null selection, such as a deselect, is ignored too.
            if (_isUpdatingLanguages || value == null) return;
            
            this.RaiseAndSetIfChanged(ref _selectedLanguage, value);
            this.RaisePropertyChanged(nameof(LanguageIconPath));
            // Writing the setting fires the constructor subscription, which queues a relabel and a
            // rebuild of the list.
            _stateManager.SettingState.Language = (ZalvaviaVPNLite.Core.Enums.LanguageEnum)SelectedLanguage.Value;
            // The returned task is started without being awaited, so the setter returns before the
            // save completes.
            _appManager.UpdateSettingsAsync(_stateManager.SettingState);

            // CHS maps to zh-Hans and EN to en-US. Any other value falls back to the invariant
            // culture.
            DravaTix.Desktop.Assets.Localizations.Resources.Culture = _stateManager.SettingState.Language switch
            {
                ZalvaviaVPNLite.Core.Enums.LanguageEnum.CHS => new CultureInfo("zh-Hans"),
                ZalvaviaVPNLite.Core.Enums.LanguageEnum.EN => new CultureInfo("en-US"),
                _ => new CultureInfo(CultureInfo.InvariantCulture.Name)
            };
        }
    }

    public string LanguageIconPath 
    {
        get 
        {
            // CHS gets the Chinese icon. Every other value, including a null selection, gets
            // the English one.
            return SelectedLanguage?.Value switch
            {
                (int)LanguageEnum.CHS => "avares://DravaTix.Desktop/Assets/Icons/language-cn.svg",
                _ => "avares://DravaTix.Desktop/Assets/Icons/language-en.svg"
            };
        }
    }

    public string RegisterTitle
    {
        get => _registerTitle;
        set => this.RaiseAndSetIfChanged(ref _registerTitle, value);
    }

    public string RegisterContent
    {
        get => _registerContent;
        set => this.RaiseAndSetIfChanged(ref _registerContent, value);
    }

    public string PasswordText
    {
        get => _passwordText;
        set => this.RaiseAndSetIfChanged(ref _passwordText, value);
    }

    public string ReferralCode
    {
        get => _referralCode;
        set => this.RaiseAndSetIfChanged(ref _referralCode, value);
    }

    public string ReferralCodeText
    {
        get => _referralCodeText;
        set => this.RaiseAndSetIfChanged(ref _referralCodeText, value);
    }

    public string ConfirmPasswordText
    {
        get => _confirmPasswordText;
        set => this.RaiseAndSetIfChanged(ref _confirmPasswordText, value);
    }

    public string SignUpText
    {
        get => _signUpText;
        set => this.RaiseAndSetIfChanged(ref _signUpText, value);
    }

    public string AlreadyHaveAccountText
    {
        get => _alreadyHaveAccountText;
        set => this.RaiseAndSetIfChanged(ref _alreadyHaveAccountText, value);
    }

    public string SignInText
    {
        get => _signInText;
        set => this.RaiseAndSetIfChanged(ref _signInText, value);
    }

    public string LanguageText
    {
        get => _languageText;
        set => this.RaiseAndSetIfChanged(ref _languageText, value);
    }

    public string CheckAPIStatusText
    {
        get => _checkAPIStatusText;
        set => this.RaiseAndSetIfChanged(ref _checkAPIStatusText, value);
    }

    public string Regiontxt
    {
        get => _regiontxt;
        set => this.RaiseAndSetIfChanged(ref _regiontxt, value);
    }

    public string RegionInfotxt
    {
        get => _regionInfotxt;
        set => this.RaiseAndSetIfChanged(ref _regionInfotxt, value);
    }

    public string RegionInfoAddtxt
    {
        get => _regionInfoaddtxt;
        set => this.RaiseAndSetIfChanged(ref _regionInfoaddtxt, value);
    }

    public string OverseasUser
    {
        get => _overseasUser;
        set => this.RaiseAndSetIfChanged(ref _overseasUser, value);
    }

    public bool IsOverseasRegion
    {
        get => _isOverseasRegion;
        set => this.RaiseAndSetIfChanged(ref _isOverseasRegion, value);
    }

    public bool IsRegionVisible => _isFirstTimeRegion;

    private string _version = string.Empty;
    public string Version
    {
        get => _version;
        set => this.RaiseAndSetIfChanged(ref _version, value);
    }
    #endregion

    /// <summary>
    /// Switches CHS to EN and any other language to CHS. It assigns through the SelectedLanguage
    /// setter, so the save and the culture change happen as if the user had picked the item. With
    /// no selection it does nothing.
    /// </summary>
    public void ToggleLanguage()
    {
        if (_selectedLanguage?.Value is int currentLang)
        {
            var currentEnum = (LanguageEnum)_selectedLanguage.Value;
            var newLanguage = currentEnum == LanguageEnum.CHS 
                ? LanguageEnum.EN 
                : LanguageEnum.CHS;
            
            SelectedLanguage = _languages.First(l => l.Value == (int)newLanguage);
        }
    }
    

    /// <summary>
    /// The checks run in order and stop at the first failure. For example, "abc 12345" reports the
    /// space, not the length. Length is inclusive: 7 characters fail, while 8 and 16 pass and 17
    /// fails. Only the space character is rejected; other whitespace inside the password passes.
    /// ConfirmPassword is only compared for equality.
    /// </summary>
    public async Task OnRegisterClicked()
    {
        if (string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            _notificationService.Notify("MessageUserRegisterFailure_Text",
                NotificationType.Error);
            return;
        }

        if (Password.Contains(' '))
        {
            _notificationService.Notify("MessageUserRegisterPassContainsSpace_Text",
                NotificationType.Error);
            return;
        }

        if (Password.Length < 8 || Password.Length > 16)
        {
            _notificationService.Notify("MessageUserRegisterPassInvalidLength_Text",
                NotificationType.Error);
            return;
        }

        if (Password != ConfirmPassword)
        {
            _notificationService.Notify("MessageUserRegisterPassNotMatch_Text",
                NotificationType.Error);
            return;
        }

        // Set before the await so the view can show progress. The finally block clears it on every
        // path out of the try.
        IsRegistering = true;

        try
        {
            var registerResult = await _authManager.RegisterAsync(Password, ReferralCode, appId: _appSettings.AppId);

            // A false Data means the server refused or the call failed. A network failure key is
            // shown as it is. Any other message is shown too, and a null message falls back to the
            // generic failure key.
            if (!registerResult.Data)
            {
                IsRegistering = false;
                if (registerResult.Message == "MessageNetworkFailure_Text")
                {
                    _notificationService.Notify(registerResult.Message,
                    NotificationType.Error);
                    return;
                }

                _notificationService.Notify(registerResult.Message ?? "MessageUserRegisterFailure_Text",
                    NotificationType.Error);
                return;
            }

            // Reads the user from the shared user state after the call, and logs that the user is
            // logged in automatically.
            LogHelper.Information($"Registration successful.Auto Login with user ID {_stateManager.UserState.User.ExternalId}.", nameof(OnRegisterClicked));
            // The chosen language is saved before the success notice and the page change.
            await UpdateSettingAsyncFrmRegister();

            _notificationService.Notify("MessageUserRegisterSuccess_Text",
            NotificationType.Success);

            // The flag is cleared before switching to the server page.
            _stateManager.ServerState.SuppressAutoLoadOnce = false;
            _windowState.SetCurrentPage(PageName.Server);
        }
        catch (Exception)
        {
            _notificationService.Notify("MessageUserRegisterFailure_Text",
            NotificationType.Error);
        }
        finally
        {
            IsRegistering = false;
        }
    }

    /// <summary>
    /// The Settings object only carries the selected language. Inside the UI-thread call, the
    /// language is first set to a different enum value and then back. The setting therefore changes
    /// twice, so the constructor subscription runs even when the chosen language equals the stored
    /// one. For example, with EN selected, the first write is the first enum value other than EN,
    /// and the second write is EN.
    /// </summary>
    public async Task UpdateSettingAsyncFrmRegister()
    {
        ZalvaviaVPNLite.Core.Models.Entities.Settings settings = new() { Language = (ZalvaviaVPNLite.Core.Enums.LanguageEnum)SelectedLanguage!.Value! };

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var reverseLanguage = Enum.GetValues<ZalvaviaVPNLite.Core.Enums.LanguageEnum>()
                .First(l => l != settings.Language);
            _stateManager.SettingState.Language = reverseLanguage;
            
            _stateManager.SettingState.Language = settings.Language;

            DravaTix.Desktop.Assets.Localizations.Resources.Culture = settings.Language switch
            {
                ZalvaviaVPNLite.Core.Enums.LanguageEnum.CHS => new CultureInfo("zh-Hans"),
                ZalvaviaVPNLite.Core.Enums.LanguageEnum.EN => new CultureInfo("en-US"),
                _ => new CultureInfo(CultureInfo.InvariantCulture.Name)
            };
            // Started without being awaited, so InvokeAsync completes once the save has begun.
            _appManager.UpdateSettingsAsync(_stateManager.SettingState);
        });
    }

    /// <summary>
    /// Only changes the page; the fields typed here are left as they are.
    /// </summary>
    public void OnSignInClicked()
    {
        _windowState.SetCurrentPage(PageName.Login);
    }
    private void UpdateRegisterTexts()
    {
        RegisterTitle = LocalizationManager.GetLocalizedString("RegisterTitle_Text");
        RegisterContent = LocalizationManager.GetLocalizedString("RegisterContent_Text");
        PasswordText = LocalizationManager.GetLocalizedString("RegisterPassword_Text");
        ConfirmPasswordText = LocalizationManager.GetLocalizedString("RegisterConfirmPassword_Text");
        ReferralCodeText = LocalizationManager.GetLocalizedString("ReferralCodeText_Text");
        SignUpText = LocalizationManager.GetLocalizedString("SignUp_Text");
        AlreadyHaveAccountText = LocalizationManager.GetLocalizedString("AlreadyHaveAccount_Text");
        SignInText = LocalizationManager.GetLocalizedString("SignIn_Text");
        LanguageText = LocalizationManager.GetLocalizedString("Language_Text");
        CheckAPIStatusText = LocalizationManager.GetLocalizedString("CheckAPIStatus_Text");

        // The app id is turned into an app name by AppNameConverter, and a null result becomes an
        // empty string. The resulting name is passed to the app state's version formatter.
        Version = _stateManager.AppState.GetVersionString(new AppNameConverter().Convert(
            _appSettings.AppId,
            typeof(string),
            null,
            CultureInfo.CurrentCulture)?.ToString() ?? string.Empty);

        // Set before Languages is replaced, because the bound list may push a temporary or null
        // selection while its items change.
        _isUpdatingLanguages = true;
        // Captured before the swap, because the old item object is not in the new collection.
        var currentLang = _selectedLanguage?.Value;
        
var localizedLanguages =
    new ObservableCollection<ListBoxItemData>(
        Enum.GetValues<LanguageEnum>().Select(
        lang => new ListBoxItemData((int)lang, LocalizationManager.GetLocalizedString(lang.GetTranslationKey()))));

        Languages = localizedLanguages;
        // The selection moves to the new item of the same language, so the list still shows it.
        _selectedLanguage = Languages.FirstOrDefault(lang => lang.Value == currentLang) ?? _selectedLanguage;
        // The backing field was set directly, so the setter's save and culture change are skipped.
        // This notification makes the bound list select the new item.
        this.RaisePropertyChanged(nameof(SelectedLanguage));
        _isUpdatingLanguages = false;
    }

    // 跳转到 API 状态页面
    public void NavigateToAPIStatus()
    {
        // Only changes the page; registration state is not touched.
        _windowState.SetCurrentPage(PageName.APIStatus);
    }

}

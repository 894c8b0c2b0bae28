/*
 * Tests covering three areas: WindowState's history and change notifications, the localization
 * fallback and culture switching, and the theme that each app id maps to.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using DravaTix.Desktop.Converters;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.States;
using DravaTix.Desktop.Themes;

namespace DravaTix.Desktop.Tests;

public class AppRulesTests
{
    [Fact]
    public void PageHistoryRecordsEachChangeOnce()
    {
        var windowState = new WindowState();
        var raised = 0;
        windowState.PropertyChanged += (_, _) => raised++;

        // Register is pushed once despite the repeat and Server is pushed. Profile with false and
        // null are not pushed, and the stack lists its top first, giving Server, Register.
        windowState.SetCurrentPage(PageName.Register);
        windowState.SetCurrentPage(PageName.Register);
        windowState.SetCurrentPage(PageName.Server);
        windowState.SetCurrentPage(PageName.Profile, false);
        windowState.SetCurrentPage(null);

        Assert.Equal([PageName.Server, PageName.Register], windowState.PageHistory);
        Assert.Null(windowState.CurrentPage);
        // Every call raises PropertyChanged, including the repeated page, for five notifications
        // in all.
        Assert.Equal(5, raised);
    }

    /// <summary>
    /// Runs on Avalonia's headless test dispatcher.
    /// </summary>
    [AvaloniaFact]
    public void LocalizationFallsBackAndFollowsTheCulture()
    {
        // The culture is static and shared, so it is restored in finally to keep other tests
        // unaffected.
        var previous = Assets.Localizations.Resources.Culture;
        try
        {
            // An empty key gives an empty string, and an unknown key comes back unchanged.
            Assert.Equal(string.Empty, LocalizationManager.GetLocalizedString(""));
            Assert.Equal("NoSuchKey_Text", LocalizationManager.GetLocalizedString("NoSuchKey_Text"));

            Assets.Localizations.Resources.Culture = new CultureInfo("en-US");
            Assert.Equal("Sign up", LocalizationManager.GetLocalizedString("SignUp_Text"));
            Assets.Localizations.Resources.Culture = new CultureInfo("zh-Hans");
            Assert.Equal("注册", LocalizationManager.GetLocalizedString("SignUp_Text"));
        }
        finally
        {
            Assets.Localizations.Resources.Culture = previous;
        }
    }

    [Fact]
    public void AppNameFollowsTheThemeOfTheAppId()
    {
        var converter = new AppNameConverter();
        string? Name(string? appId) => converter.Convert(appId, typeof(string), null, CultureInfo.InvariantCulture) as string;

        Assert.Equal("Zalvavia", Name("0"));
        Assert.Equal("Pure", Name("3"));
        // Id 7 also gives Zalvavia, like id 0.
        Assert.Equal("Zalvavia", Name("7"));
        Assert.Equal(ThemePage.Pure.Key, Name("3"));
    }
}

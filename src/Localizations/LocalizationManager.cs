/*
 * Looks up UI strings by key in the app's compiled resource table for the culture set on the
 * generated Resources class, and falls back to the key itself when no entry exists.
 */
using System.Resources;

namespace DravaTix.Desktop.Localizations;

public class LocalizationManager
{
    // Resource.resx 類型生成的靜態類別
    private static readonly ResourceManager ResourceManager =
        new(
            typeof(DravaTix.Desktop.Assets.Localizations.Resources).FullName ??
            string.Empty, typeof(LocalizationManager).Assembly);

    public static string GetLocalizedString(string key)
    {
        // An empty or null key gives an empty string rather than a lookup.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        return ResourceManager.GetString(key, Assets.Localizations.Resources.Culture) ?? key;
    }
}

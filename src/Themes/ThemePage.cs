using Avalonia.Styling;

namespace DravaTix.Desktop.Themes;

public class ThemePage
{
    public static ThemeVariant Zalvavia = new("Zalvavia", ThemeVariant.Light);
    public static ThemeVariant Pure = new("Pure", ThemeVariant.Light);

    /// <summary>
    /// Maps an app id to a theme. Any other value, null included, falls back to Zalvavia.
    /// </summary>
    public static ThemeVariant GetTheme(string appId)
    {
        return appId switch
        {
            "0" => Zalvavia,
            "3" => Pure,
            _ => Zalvavia
        }; // 预设值
    }
}

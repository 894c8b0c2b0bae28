namespace ZalvaviaVPNLite.Core.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The resource key of an enum value: LanguageEnum.EN gives "LanguageEN_Text".
    /// </summary>
    public static string GetTranslationKey(this Enum value)
    {
        return $"{value.GetType().Name.Replace("Enum", string.Empty)}{value}_Text";
    }
}

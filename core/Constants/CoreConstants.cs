namespace ZalvaviaVPNLite.Core.Constants;

public static class CoreConstants
{
    public enum EnvironmentTypeEnum
    {
        Production,
        Staging
    }

    /// <summary>
    /// Used when SettingState holds no list; the real addresses are not known, so these are
    /// placeholders under the reserved .example domain.
    /// </summary>
    public static class Urls
    {
        public static readonly List<string> ProductionUrls = ["https://api.production.example"];
        public static readonly List<string> StagingUrl = ["https://api.staging.example"];
    }
}

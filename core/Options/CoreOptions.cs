using ZalvaviaVPNLite.Core.Constants;

namespace ZalvaviaVPNLite.Core.Options;

/// <summary>
/// Bound from configuration: where the settings file lives, the environment, and the base URL
/// lists (JSON text) that replace the saved ones when set.
/// </summary>
public class CoreOptions
{
    public string SettingsFolder { get; set; } = string.Empty;
    public CoreConstants.EnvironmentTypeEnum Environment { get; set; }
    public string? ProductionBaseurls { get; set; }
    public string? StagingBaseurls { get; set; }
}

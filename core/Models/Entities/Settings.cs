using ZalvaviaVPNLite.Core.Enums;

namespace ZalvaviaVPNLite.Core.Models.Entities;

/// <summary>
/// What the settings file stores.
/// </summary>
public class Settings
{
    public LanguageEnum Language { get; set; }
    public RegionEnum Region { get; set; }
    public string? ProductionBaseurls { get; set; }
    public string? StagingBaseurls { get; set; }
}

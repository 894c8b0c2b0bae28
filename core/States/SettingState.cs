/*
 * The user's language, region and base URL lists, loaded from and saved to the settings file by
 * AppManager; ApiClient reads the URL lists on each request.
 */
using ReactiveUI;
using ZalvaviaVPNLite.Core.Enums;

namespace ZalvaviaVPNLite.Core.States;

public class SettingState : ReactiveObject
{
    private LanguageEnum _language;
    private RegionEnum _region;
    private string? _productionBaseurls;
    private string? _stagingBaseurls;

    public LanguageEnum Language
    {
        get => _language;
        set => this.RaiseAndSetIfChanged(ref _language, value);
    }

    public RegionEnum Region
    {
        get => _region;
        set => this.RaiseAndSetIfChanged(ref _region, value);
    }

    /// <summary>
    /// A JSON list of base URLs; empty means the built-in ones.
    /// </summary>
    public string? ProductionBaseurls
    {
        get => _productionBaseurls;
        set => this.RaiseAndSetIfChanged(ref _productionBaseurls, value);
    }

    /// <summary>
    /// Same JSON list form as ProductionBaseurls, used when the environment is Staging.
    /// </summary>
    public string? StagingBaseurls
    {
        get => _stagingBaseurls;
        set => this.RaiseAndSetIfChanged(ref _stagingBaseurls, value);
    }
}

using System.Reflection;
using ReactiveUI;
using ZalvaviaVPNLite.Core.Constants;

namespace ZalvaviaVPNLite.Core.States;

public class AppState : ReactiveObject
{
    private CoreConstants.EnvironmentTypeEnum _environment;

    /// <summary>
    /// Whether advanced (TUN) mode is on, for the whole app.
    /// </summary>
    public static bool IsTunEnabled { get; set; }

    /// <summary>
    /// The version of the running app, e.g. "1.0.0".
    /// </summary>
    public string Version { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public CoreConstants.EnvironmentTypeEnum Environment
    {
        get => _environment;
        set => this.RaiseAndSetIfChanged(ref _environment, value);
    }

    public string GetVersionString(string appName)
    {
        return $"{appName} v{Version}".Trim();
    }
}

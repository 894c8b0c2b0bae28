namespace ZalvaviaVPNLite.Core.Plugins;

public interface IProcessManager
{
    /// <summary>
    /// Starts the VPN core program with the config; null when it isn't installed.
    /// </summary>
    int? StartXrayProcessWithJson(string json);
    void KillProcess(int processId, string appId);
}

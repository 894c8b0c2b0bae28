/*
 * Version check answer; HasUpdate is overwritten locally by AppManager.
 */
namespace ZalvaviaVPNLite.Core.Models.Data;

public class AppVersionInfo
{
    public bool HasUpdate { get; set; }
    public bool ShouldForceUpdate { get; set; }
    public string NewVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

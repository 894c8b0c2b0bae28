namespace ZalvaviaVPNLite.Core.Proxies;

/// <summary>
/// The operating system's proxy setting.
/// </summary>
public interface IProxySetting
{
    void UnsetProxy();
}

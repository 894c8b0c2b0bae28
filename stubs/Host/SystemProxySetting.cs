// Stand-in for the operating system's proxy setting. A real build switches the system proxy
// off here; this one only logs the request, and changes nothing on the machine.
using ZalvaviaVPNLite.Core.Helpers;

namespace ZalvaviaVPNLite.Core.Proxies;

public class SystemProxySetting : IProxySetting
{
    public void UnsetProxy()
    {
        LogHelper.Information("System proxy unset (stand-in).", nameof(UnsetProxy));
    }
}

// Stand-in for the TUN network adapter behind advanced mode. A real build installs a virtual
// network adapter here; this one only records that it was asked, and changes nothing on the machine.
using ZalvaviaVPNLite.Core.Helpers;

namespace ZalvaviaVPNLite.Core.Proxies;

public class TunAdapter
{
    public bool IsInstalled { get; private set; }

    public Task InstallAsync()
    {
        IsInstalled = true;
        LogHelper.Information("TUN adapter installed (stand-in).", nameof(InstallAsync));
        return Task.CompletedTask;
    }
}

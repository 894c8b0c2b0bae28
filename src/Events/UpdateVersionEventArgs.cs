/*
 * Event arguments carrying one AppVersionInfo, set in the constructor and read-only afterwards.
 */
using System;
using ZalvaviaVPNLite.Core.Models.Data;

namespace DravaTix.Desktop.Events;

public class UpdateVersionEventArgs : EventArgs
{
    public UpdateVersionEventArgs(AppVersionInfo versionInfo)
    {
        VersionInfo = versionInfo;
    }

    public AppVersionInfo VersionInfo { get; }
}

/*
 * Regions sent as the region query when nodes are fetched; None is the default.
 */
namespace ZalvaviaVPNLite.Core.Enums;

public enum RegionEnum
{
    None,
    China,
    Overseas
}

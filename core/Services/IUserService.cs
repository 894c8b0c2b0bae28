/*
 * Fetches remaining VIP and SVIP time from the backend, in seconds.
 */
namespace ZalvaviaVPNLite.Core.Services;

public interface IUserService
{
    Task<VipDurationSeconds> GetVipDurationAsync();
}

public record VipDurationSeconds(long VipSeconds, long SvipSeconds);

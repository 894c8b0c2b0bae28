/*
 * Fetches remaining VIP time, updating the user's VIP flag on the way.
 */
namespace ZalvaviaVPNLite.Core.Managers;

public interface IUserManager
{
    Task<UserManager.VipDurationInfo> GetRemainingVipDurationAsync();
}

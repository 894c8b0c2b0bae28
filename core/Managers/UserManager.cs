/*
 * Turns the backend's VIP and SVIP seconds into TimeSpans and keeps the current user's IsVIP flag
 * in step with them.
 */
using ZalvaviaVPNLite.Core.Services;

namespace ZalvaviaVPNLite.Core.Managers;

public class UserManager : IUserManager
{
    private readonly IUserService _userService;
    private readonly IStateManager _stateManager;

    public UserManager(IUserService userService, IStateManager stateManager)
    {
        _userService = userService;
        _stateManager = stateManager;
    }

    public class VipDurationInfo
    {
        public TimeSpan vipduration { get; set; }
        public TimeSpan svipduration { get; set; }
    }

    /// <summary>
    /// The user is VIP while either kind of time is left.
    /// </summary>
    public async Task<VipDurationInfo> GetRemainingVipDurationAsync()
    {
        var seconds = await _userService.GetVipDurationAsync();
        // Writes into the current User object, which raises its own change notice; for example, 0
        // VIP and 3600 SVIP seconds give IsVIP true and durations of zero and one hour.
        _stateManager.UserState.User.IsVIP = seconds.VipSeconds > 0 || seconds.SvipSeconds > 0;
        return new VipDurationInfo
        {
            vipduration = TimeSpan.FromSeconds(seconds.VipSeconds),
            svipduration = TimeSpan.FromSeconds(seconds.SvipSeconds)
        };
    }
}

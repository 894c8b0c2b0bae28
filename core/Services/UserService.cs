/*
 * Reads remaining VIP time from the backend through ApiClient.
 */
namespace ZalvaviaVPNLite.Core.Services;

public class UserService : IUserService
{
    private readonly ApiClient _apiClient;

    public UserService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<VipDurationSeconds> GetVipDurationAsync()
    {
        // When no data comes back both counts are zero, so the user is treated as not VIP.
        var result = await _apiClient.SendAsync<VipDurationSeconds?>(HttpMethod.Get, "/vip-duration");
        return result.Data ?? new VipDurationSeconds(0, 0);
    }
}

/*
 * Account calls; each result's Data tells success and Message carries a resource key.
 */
using ZalvaviaVPNLite.Core.Models.Results;

namespace ZalvaviaVPNLite.Core.Managers;

public interface IAuthManager
{
    Task<Result<bool>> RegisterAsync(string password, string referralCode, string appId);
    Task<Result<bool>> LogoutAsync(string appId);
    Task<Result<bool>> VerifyEmailAsync(string email, string appId);
}

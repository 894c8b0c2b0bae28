/*
 * Runs the sign-up, sign-out and email verification requests and updates the shared UserState from
 * their answers. Each public method builds a form and goes through the private SendAsync, which
 * turns the answer into a true/false Result and runs a callback only on success. The callback is
 * where the token and user are set or cleared. Network failures and timeouts come back as a false
 * Result with a message key instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.Models.Results;
using ZalvaviaVPNLite.Core.Options;
using ZalvaviaVPNLite.Core.Services;

namespace ZalvaviaVPNLite.Core.Managers;

public class AuthManager : IAuthManager
{
    private readonly ApiClient _apiClient;
    private readonly IStateManager _stateManager;
    private readonly IAppSettings _appSettings;

    public AuthManager(ApiClient apiClient, IStateManager stateManager, IAppSettings appSettings)
    {
        _apiClient = apiClient;
        _stateManager = stateManager;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Shape of the register answer's data, read by ApiClient with web (camelCase) names.
    /// </summary>
    private record RegisterData(string Token, string ExternalId, bool IsNew);

    /// <summary>
    /// Registering signs the new user in. The password travels encrypted with the app's RSA key.
    /// </summary>
    public async Task<Result<bool>> RegisterAsync(string password, string referralCode, string appId)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(_appSettings.RsaPublicKey);
        // With OAEP and SHA-256 the password must fit within the key's size limit; a longer one
        // makes Encrypt throw, and that exception is not caught here.
        var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.OaepSHA256);
        var form = new Dictionary<string, string>
        {
            ["password"] = Convert.ToBase64String(encrypted),
            ["referralCode"] = referralCode ?? string.Empty,
            ["appId"] = appId,
            ["sourceId"] = _appSettings.SourceId.ToString()
        };

        return await SendAsync<RegisterData?>("/register", form, data =>
        {
            // Runs only when data is non-null, so the null-forgiving access holds; the token set
            // here goes out as the bearer header on later requests.
            _stateManager.UserState.Token = data!.Token;
            _stateManager.UserState.SetUser(new User { ExternalId = data.ExternalId, IsNew = data.IsNew });
            _stateManager.UserState.IsAuthenticated = true;
        });
    }

    public Task<Result<bool>> LogoutAsync(string appId)
    {
        return SendAsync<bool>("/logout", new() { ["appId"] = appId }, _ =>
        {
            _stateManager.UserState.IsAuthenticated = false;
            _stateManager.UserState.Token = null;
            _stateManager.UserState.SetUser(new User());
        });
    }

    public Task<Result<bool>> VerifyEmailAsync(string email, string appId)
    {
        return SendAsync<bool>("/verify-email", new() { ["email"] = email, ["appId"] = appId }, _ => { });
    }

    /// <summary>
    /// Data is true when the backend answered with data (true, or an object), and onSuccess has run.
    /// </summary>
    private async Task<Result<bool>> SendAsync<T>(string path, Dictionary<string, string> form, Action<T> onSuccess)
    {
        try
        {
            var result = await _apiClient.SendAsync<T>(HttpMethod.Post, path, form);
            // A bool answer counts as its own value, anything else by being non-null: false or a
            // null object both give false and skip onSuccess.
            var succeeded = result.Data is bool flag ? flag : result.Data is not null;
            if (succeeded) onSuccess(result.Data);
            return new Result<bool> { Data = succeeded, Message = result.Message };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new Result<bool> { Data = false, Message = "MessageNetworkFailure_Text" };
        }
    }
}

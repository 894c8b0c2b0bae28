/*
 * Builds each request's URL from the current environment's base URL list and attaches the
 * signed-in user's token. The base URL is read from AppState and SettingState on every request, so
 * a change there takes effect on the next call. Answers are read into Result<T> with web JSON
 * settings, which use camelCase and match names case-insensitively.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using ZalvaviaVPNLite.Core.Constants;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Models.Results;

namespace ZalvaviaVPNLite.Core.Services;

/// <summary>
/// Sends requests to the backend, whose answers are {"data": …, "message": key-or-null}.
/// </summary>
public class ApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient serves all requests; a request that runs past 15 seconds throws
    /// TaskCanceledException.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly IStateManager _stateManager;

    public ApiClient(IStateManager stateManager)
    {
        _stateManager = stateManager;
    }

    /// <summary>
    /// The first saved base URL of the current environment, else the built-in one.
    /// </summary>
    public string BaseUrl
    {
        get
        {
            var isProduction = _stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production;
            var saved = isProduction ? _stateManager.SettingState.ProductionBaseurls : _stateManager.SettingState.StagingBaseurls;
            var urls = string.IsNullOrEmpty(saved)
                ? isProduction ? CoreConstants.Urls.ProductionUrls : CoreConstants.Urls.StagingUrl
                : JsonSerializer.Deserialize<List<string>>(saved)!;
            // Only the first entry is used, with trailing slashes cut so that paths starting with
            // / join cleanly; an empty JSON list throws here.
            return urls[0].TrimEnd('/');
        }
    }

    public async Task<Result<T>> SendAsync<T>(HttpMethod method, string path, Dictionary<string, string>? form = null)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        if (form is not null) request.Content = new FormUrlEncodedContent(form);
        if (!string.IsNullOrEmpty(_stateManager.UserState.Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _stateManager.UserState.Token);

        using var response = await _httpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // The body is parsed whatever the status code; a non-JSON body throws JsonException, and a
        // JSON null gives an empty Result.
        return JsonSerializer.Deserialize<Result<T>>(body, JsonOptions) ?? new Result<T>();
    }
}

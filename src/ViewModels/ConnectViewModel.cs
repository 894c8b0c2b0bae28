/*
 * Opens the purchase page in the default browser. The URL is the ApiClient's BaseUrl followed by
 * /purchase, with the configured AppId as a query parameter.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using DravaTix.Desktop.Options;
using Microsoft.Extensions.Options;
using ZalvaviaVPNLite.Core.Services;

namespace DravaTix.Desktop.ViewModels;

public class ConnectViewModel : ViewModelBase
{
    private readonly ApiClient _apiClient;
    private readonly AppSettings _appSettings;

    public ConnectViewModel(ApiClient apiClient, IOptions<AppSettings> appSettings)
    {
        _apiClient = apiClient;
        _appSettings = appSettings.Value;
    }

    /// <summary>
    /// Opens the purchase page of the current backend in the browser.
    /// </summary>
    public Task OnOpenPurchasePage()
    {
        // UseShellExecute makes the operating system open the URL with its default handler;
        // without it, .NET would try to run the URL as a program.
        Process.Start(new ProcessStartInfo($"{_apiClient.BaseUrl}/purchase?appId={_appSettings.AppId}") { UseShellExecute = true });
        return Task.CompletedTask;
    }
}

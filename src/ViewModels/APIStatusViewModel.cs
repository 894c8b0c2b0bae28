/*
 * Probes the configured API base URLs and shows the results as a table the user can copy. The
 * constructor loads the localized texts and at once runs CheckStatus, which wraps
 * CheckStatusAsync. That method picks the URL list for the current environment, sends a GET to
 * /health and then a POST to /check-version for each URL, with all URLs running concurrently over
 * one shared handler, and adds one ApiStatus row per URL to ApiStatusList. In production the
 * requests carry ApiHostName as the Host header, and the certificate check accepts that name.
 * CopyStatusAsync later turns the rows into aligned plain text.
 */
using DravaTix.Desktop.Options;
using ZalvaviaVPNLite.Core.Constants;
using ZalvaviaVPNLite.Core.Managers;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.States;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Reactive;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Material.Icons;
using Microsoft.Extensions.Options;
using DravaTix.Desktop.Views.Dialogs;
using System;
using System.Text;
using Avalonia.Controls;
using ZalvaviaVPNLite.Core.Helpers;
using static ZalvaviaVPNLite.Core.Constants.CoreConstants;


namespace DravaTix.Desktop.ViewModels;

public class APIStatusViewModel : PageViewModel
{
    /// <summary>
    /// Sent as the Host header in production, and the only name IsApiHostCertificate accepts when
    /// the TLS name check fails.
    /// </summary>
    private const string ApiHostName = "api-v2.service.example";

    private readonly AppSettings _appSettings;
    private readonly IStateManager _stateManager;
    private readonly ICopyService _copyService;

    private ObservableCollection<ApiStatus> _apiStatusList = new ObservableCollection<ApiStatus>();
    /// <summary>
    /// Localized texts set by UpdateAPIStatusTexts; APINametxt and APISpeedtxt also serve as column
    /// headers and minimum column widths in CopyStatusAsync.
    /// </summary>
    private string _copywordtxt = string.Empty;
    private string _checkstatustxt = string.Empty;
    private string _apinametxt = string.Empty;
    private string _apispeedtxt = string.Empty;

    /// <summary>
    /// One result row per probed URL. Each status holds an HTTP status code name, "EMPTY" or
    /// "ERROR", and each speed is in milliseconds, or -1 when the request threw.
    /// </summary>
    public class ApiStatus
    {
        public string ApiName { get; set; }
        public string GetStatus { get; set; }
        public long GetSpeedMs { get; set; }
        public string PostStatus { get; set; }
        public long PostSpeedMs { get; set; }
    }

    public APIStatusViewModel(IStateManager stateManager, IOptions<AppSettings> appSettings, ICopyService copyService
        ) : base(PageName.Login)
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _appSettings = appSettings.Value;
        _copyService = copyService ?? throw new ArgumentNullException(nameof(copyService));

        UpdateAPIStatusTexts();

        CheckStatus = ReactiveCommand.CreateFromTask(CheckStatusAsync);
        // Execute returns a cold observable, so Subscribe is what actually starts the first check
        // as soon as the view model is built.
        CheckStatus.Execute().Subscribe();

    }

    private async Task CheckStatusAsync()
    {
        // Built-in URL list for the environment. It is replaced below by a JSON array of strings
        // from the settings whenever that setting is non-empty.
        var urls = _stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production ? CoreConstants.Urls.ProductionUrls : CoreConstants.Urls.StagingUrl;


        string SettingValue = _stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production ? _stateManager.SettingState.ProductionBaseurls : _stateManager.SettingState.StagingBaseurls;

        if (!string.IsNullOrEmpty(SettingValue))
        {
            urls = JsonSerializer.Deserialize<List<string>>(SettingValue);
        }

        // An empty list returns before ApiStatusList is cleared, so the rows from the previous
        // check stay on screen.
        if (urls.Count == 0)
        {
            return;
        }

        // UseProxy is off, so the probes go straight to each URL. This one handler backs every
        // request in this check and is disposed when the method returns.
        using var handler = new SocketsHttpHandler { UseProxy = false };

        if (_stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production)
        {
            // Accepts the certificate when there are no errors, or when the only error is a name
            // mismatch and the certificate matches ApiHostName. Any other error, alone or combined
            // with a mismatch, rejects it. The mismatch case covers URLs whose host is not
            // ApiHostName.
            handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None
                    || (errors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch
                        && IsApiHostCertificate(cert))
            };
        }

        using var client = new HttpClient(handler);


        // Rows are cleared just before the probes start and added as each URL finishes, so the
        // list order follows completion, not the order of urls.
        ApiStatusList.Clear();

        await Task.WhenAll(urls.Select(async url =>
        {
            string Getstatus = "";
            string Poststatus = "";

            long GetSpeed = 0;
            long PostSpeed = 0;

            var sw = new System.Diagnostics.Stopwatch();


            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/health");
                if (_stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production)
                {
                    // Sets the Host header to ApiHostName, so the server sees that name whatever
                    // host the URL uses; the User-Agent carries the app version.
                    request.Headers.Host = ApiHostName;
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ZALVAVIALite", _stateManager.AppState.Version));
                }

                // Five-second limit per request. A timeout cancels SendAsync and lands in the
                // catch as "ERROR" with -1.
                var cts = new CancellationTokenSource(System.TimeSpan.FromSeconds(5));
        
                // The stopwatch covers only SendAsync, so the measured speed excludes reading the
                // body below.
                sw.Start();
                var response = await client.SendAsync(request, cts.Token);
                sw.Stop();

                Getstatus = response.StatusCode.ToString();
                GetSpeed = sw.ElapsedMilliseconds;

                // A success code with a blank body is reported as "EMPTY" instead of the code
                // name, such as "OK" for 200.
                if (response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(await response.Content.ReadAsStringAsync()))
                    Getstatus = "EMPTY";
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error occur during API check (GET)", "CheckStatusAsync");
                Getstatus = "ERROR";
                GetSpeed = -1;
            }

            // The POST starts only after the GET for the same URL has finished, so one URL's two
            // probes never overlap.
            try
            {
                // Form body holding the app id, sent URL-encoded.
                var form = new Dictionary<string, string>
                {
                    ["appId"] = _appSettings.AppId,
                };

                var request = new HttpRequestMessage(HttpMethod.Post, $"{url}/check-version");
                if (_stateManager.AppState.Environment == CoreConstants.EnvironmentTypeEnum.Production)
                {
                    request.Headers.Host = ApiHostName;
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ZALVAVIALite", _stateManager.AppState.Version));
                }

                request.Content = new FormUrlEncodedContent(form);

                var cts = new CancellationTokenSource(System.TimeSpan.FromSeconds(5));
                var sw2 = new System.Diagnostics.Stopwatch();

                var httpclient = new HttpClient(handler);
                sw2.Start();

                var response = await httpclient.SendAsync(request, cts.Token);
                sw2.Stop();

                Poststatus = response.StatusCode.ToString();
                PostSpeed = sw2.ElapsedMilliseconds;

                if (response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(await response.Content.ReadAsStringAsync()))
                    Poststatus = "EMPTY";
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error occur during API check (POST)", "CheckStatusAsync");
                Poststatus = "ERROR";
                PostSpeed = -1;
            }

            // ApiName is the last dot-separated part of the URL host, as returned by
            // ExtractLastOctet.
            ApiStatusList.Add(new ApiStatus
            {
                ApiName = ExtractLastOctet(url),
                GetStatus = Getstatus,
                GetSpeedMs = GetSpeed,
                PostStatus = Poststatus,
                PostSpeedMs = PostSpeed
            });
        }).ToList());
    }

    /// <summary>
    /// Builds a fixed-width text table from ApiStatusList and passes it to the copy service; it
    /// does nothing when there are no rows. Each column is as wide as its longest header or cell
    /// plus four spaces. For example, a GET column holding "OK" and "ERROR" is max(3, 2, 5) + 4 = 9
    /// wide. The last column is not padded, since each row ends with its POST speed and a line
    /// break.
    /// </summary>
    public async Task CopyStatusAsync(Window window)
    {
        if (ApiStatusList == null || !ApiStatusList.Any())
            return;

        int nameWidth = APINametxt.Length;
        int getStatusWidth = "GET".Length;
        int getSpeedWidth = APISpeedtxt.Length;
        int postStatusWidth = "POST".Length;
        int postSpeedWidth = APISpeedtxt.Length;

        foreach (var api in ApiStatusList)
        {
            nameWidth = Math.Max(nameWidth, (api.ApiName ?? "").Length);
            getStatusWidth = Math.Max(getStatusWidth, (api.GetStatus ?? "").Length);
            getSpeedWidth = Math.Max(getSpeedWidth, api.GetSpeedMs.ToString().Length);
            postStatusWidth = Math.Max(postStatusWidth, (api.PostStatus ?? "").Length);
            postSpeedWidth = Math.Max(postSpeedWidth, api.PostSpeedMs.ToString().Length);
        }

        int spacing = 4;
        nameWidth += spacing;
        getStatusWidth += spacing;
        getSpeedWidth += spacing;
        postStatusWidth += spacing;

        var sb = new StringBuilder();

        sb.Append(APINametxt.PadRight(nameWidth));
        sb.Append("GET".PadRight(getStatusWidth));
        sb.Append(APISpeedtxt.PadRight(getSpeedWidth));
        sb.Append("POST".PadRight(postStatusWidth));
        sb.AppendLine(APISpeedtxt);

        foreach (var api in ApiStatusList)
        {
            sb.Append((api.ApiName ?? "").PadRight(nameWidth));
            sb.Append((api.GetStatus ?? "").PadRight(getStatusWidth));
            sb.Append(api.GetSpeedMs.ToString().PadRight(getSpeedWidth));
            sb.Append((api.PostStatus ?? "").PadRight(postStatusWidth));
            sb.AppendLine(api.PostSpeedMs.ToString());
        }

        await _copyService.OnCopyAsync(window, sb.ToString());
    }

    /// <summary>
    /// Called only when the sole TLS error is a name mismatch. A null certificate fails, and a
    /// plain X509Certificate is wrapped so MatchesHostname can check ApiHostName against its names.
    /// </summary>
    private static bool IsApiHostCertificate(X509Certificate cert)
    {
        if (cert == null)
            return false;

        var cert2 = cert as X509Certificate2 ?? new X509Certificate2(cert);
        return cert2.MatchesHostname(ApiHostName);
    }

    /// <summary>
    /// Returns the text after the last dot of the URL host; for example, host a.b.c.d yields "d",
    /// and a host without dots is returned whole. url must be an absolute URI for the Uri
    /// constructor.
    /// </summary>
    private string ExtractLastOctet(string url)
    {
        var uri = new Uri(url);
        var hostParts = uri.Host.Split('.');
        return hostParts[hostParts.Length - 1];
    }

    public ObservableCollection<ApiStatus> ApiStatusList
    {
        get => _apiStatusList;
        set => this.RaiseAndSetIfChanged(ref _apiStatusList, value);
    }

    public ReactiveCommand<Unit, Unit> CheckStatus { get; }

    public string CopyWordtxt
    {
        get => _copywordtxt;
        set => this.RaiseAndSetIfChanged(ref _copywordtxt, value);
    }

    public string CheckStatustxt
    {
        get => _checkstatustxt;
        set => this.RaiseAndSetIfChanged(ref _checkstatustxt, value);
    }

    public string APINametxt
    {
        get => _apinametxt;
        set => this.RaiseAndSetIfChanged(ref _apinametxt, value);
    }

    public string APISpeedtxt
    {
        get => _apispeedtxt;
        set => this.RaiseAndSetIfChanged(ref _apispeedtxt, value);
    }

    /// <summary>
    /// Loads the four localized texts once, at construction.
    /// </summary>
    private void UpdateAPIStatusTexts()
    {
        CopyWordtxt = LocalizationManager.GetLocalizedString("CopyWord_Text");
        CheckStatustxt = LocalizationManager.GetLocalizedString("CheckAPIStatus_Text");
        APINametxt = LocalizationManager.GetLocalizedString("APIName_Text");
        APISpeedtxt = LocalizationManager.GetLocalizedString("APIDelay_Text");
    }
}

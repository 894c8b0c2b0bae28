/*
 * Checks the backend for a newer app version, and saves and loads the user's settings file.
 * Settings are written from SettingState as JSON under the configured folder, or under the local
 * application data folder when none is set. LoadSettings reads them back into the shared
 * SettingState and copies the configured environment into AppState. Requests made before
 * LoadSettings runs use the default environment and the built-in URLs, because ApiClient picks its
 * base URL from these two states.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.Models.Entities;
using ZalvaviaVPNLite.Core.Options;
using ZalvaviaVPNLite.Core.Services;
using ZalvaviaVPNLite.Core.States;

namespace ZalvaviaVPNLite.Core.Managers;

public class AppManager : IAppManager
{
    private readonly IStateManager _stateManager;
    private readonly ApiClient _apiClient;
    private readonly CoreOptions _options;
    /// <summary>
    /// Keeps concurrent UpdateSettingsAsync calls from writing the file at the same time; reads in
    /// LoadSettings do not take this lock.
    /// </summary>
    private readonly object _fileLock = new();

    public AppManager(IStateManager stateManager, ApiClient apiClient, IOptions<CoreOptions> options)
    {
        _stateManager = stateManager;
        _apiClient = apiClient;
        _options = options.Value;
    }

    /// <summary>
    /// With no SettingsFolder, the file is ZalvaviaVPNLite/settings.json under the local
    /// application data folder.
    /// </summary>
    private string SettingsPath => Path.Combine(
        string.IsNullOrEmpty(_options.SettingsFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaviaVPNLite")
            : _options.SettingsFolder,
        "settings.json");

    /// <summary>
    /// HasUpdate is set here: the offered version is newer than the running one.
    /// </summary>
    public async Task<AppVersionInfo> CheckForVersionUpdate(string appId)
    {
        var result = await _apiClient.SendAsync<AppVersionInfo?>(HttpMethod.Post, "/check-version",
            new() { ["appId"] = appId, ["version"] = _stateManager.AppState.Version });
        var info = result.Data ?? new AppVersionInfo();
        // An empty or unparsable NewVersion, as in the default info when no data came back, gives
        // false; "1.2.0" against a running "1.1.9" gives true.
        info.HasUpdate = Version.TryParse(info.NewVersion, out var newVersion)
                         && newVersion > Version.Parse(_stateManager.AppState.Version);
        return info;
    }

    public Task UpdateSettingsAsync(SettingState settingState)
    {
        var settings = new Settings
        {
            Language = settingState.Language,
            Region = settingState.Region,
            ProductionBaseurls = settingState.ProductionBaseurls,
            StagingBaseurls = settingState.StagingBaseurls
        };
        lock (_fileLock)
        {
            // Creates the folder on first save; the write is synchronous, so the returned task is
            // already complete.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the saved settings into SettingState; base URL lists set in configuration win.
    /// </summary>
    public void LoadSettings()
    {
        // A missing file or a JSON null gives default settings; malformed JSON throws.
        var settings = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings()
            : new Settings();
        var state = _stateManager.SettingState;
        state.Language = settings.Language;
        state.Region = settings.Region;
        // A non-empty configured list replaces the saved one on every load, and a later save
        // writes that configured value into the file.
        state.ProductionBaseurls = string.IsNullOrEmpty(_options.ProductionBaseurls) ? settings.ProductionBaseurls : _options.ProductionBaseurls;
        state.StagingBaseurls = string.IsNullOrEmpty(_options.StagingBaseurls) ? settings.StagingBaseurls : _options.StagingBaseurls;
        _stateManager.AppState.Environment = _options.Environment;
    }
}

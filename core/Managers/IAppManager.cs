/*
 * App version check, and loading and saving of settings, implemented by AppManager.
 */
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.States;

namespace ZalvaviaVPNLite.Core.Managers;

public interface IAppManager
{
    Task<AppVersionInfo> CheckForVersionUpdate(string appId);
    Task UpdateSettingsAsync(SettingState settingState);
    void LoadSettings();
}

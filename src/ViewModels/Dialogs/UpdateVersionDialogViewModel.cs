/*
 * Backs the update dialog. It holds the offered version, the download URL and whether the update
 * is forced. On request it downloads the file to the temp folder and opens it, while IsDownloading
 * tells the view that a download is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ReactiveUI;

namespace DravaTix.Desktop.ViewModels.Dialogs;

public class UpdateVersionDialogViewModel : ViewModelBase
{
    private bool _isDownloading;

    public UpdateVersionDialogViewModel(string version, string downloadUrl, bool forceUpdate)
    {
        Version = version;
        DownloadUrl = downloadUrl;
        ForceUpdate = forceUpdate;
    }

    public string Version { get; }
    public string DownloadUrl { get; }
    public bool ForceUpdate { get; }

    public bool IsDownloading
    {
        get => _isDownloading;
        set => this.RaiseAndSetIfChanged(ref _isDownloading, value);
    }

    /// <summary>
    /// Downloads the update into the temp folder and opens it with the operating system.
    /// </summary>
    public async Task OnDownloadUpdateAsync()
    {
        // Cleared in the finally block, so a failed download also resets the flag; the exception
        // still reaches the caller.
        IsDownloading = true;
        try
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(DownloadUrl);
            // A non-success status throws here, before anything is written to disk.
            response.EnsureSuccessStatusCode();
            // The server's Content-Disposition name wins, with quotes trimmed; otherwise the last
            // URL segment is used, so ".../files/setup.exe" gives "setup.exe".
            var fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                           ?? Path.GetFileName(new Uri(DownloadUrl).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), fileName);
            // The whole body is read into memory and overwrites any temp file of the same name.
            await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        finally
        {
            IsDownloading = false;
        }
    }
}

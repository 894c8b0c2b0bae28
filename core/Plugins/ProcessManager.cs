/*
 * Finds the xray program on PATH and starts it with a config written to a temporary file, and
 * stops processes by id.
 */
using System.Diagnostics;
using ZalvaviaVPNLite.Core.Helpers;

namespace ZalvaviaVPNLite.Core.Plugins;

public class ProcessManager : IProcessManager
{
    private const string CoreProgramName = "xray";

    public int? StartXrayProcessWithJson(string json)
    {
        // Searches the PATH folders in order and takes the first one that holds the program,
        // adding .exe on Windows.
        var program = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, OperatingSystem.IsWindows() ? CoreProgramName + ".exe" : CoreProgramName))
            .FirstOrDefault(File.Exists);
        if (program is null)
        {
            LogHelper.Information("The VPN core program is not installed.", nameof(StartXrayProcessWithJson));
            return null;
        }

        // A new file name on each start, so concurrent starts do not share a config.
        var configPath = Path.Combine(Path.GetTempPath(), $"speedtest-{Guid.NewGuid():N}.json");
        File.WriteAllText(configPath, json);
        return Process.Start(program, ["run", "-c", configPath])?.Id;
    }

    public void KillProcess(int processId, string appId)
    {
        try
        {
            // Kill(true) ends the process and its child processes; an id with no running process
            // throws ArgumentException.
            Process.GetProcessById(processId).Kill(true);
        }
        catch (ArgumentException)
        {
            // The process has already ended.
        }
    }
}

/*
 * Writes Serilog entries tagged with a source, which is empty when none is given.
 */
using Serilog;

namespace ZalvaviaVPNLite.Core.Helpers;

public static class LogHelper
{
    public static void Information(string message, string source = "")
    {
        // Source and Message stay structured properties rather than being formatted into the
        // message text.
        Log.Information("[{Source}] {Message}", source, message);
    }

    public static void Error(string message, string source = "")
    {
        Log.Error("[{Source}] {Message}", source, message);
    }
}

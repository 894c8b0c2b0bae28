using System.Diagnostics;
using System.Net.Sockets;
using ZalvaviaVPNLite.Core.Models.Data;

namespace ZalvaviaVPNLite.Core.Toolbox.Connection;

public class LatencyChecker : ILatencyChecker
{
    /// <summary>
    /// Without the VPN core running, the delay is the time to open a connection to the server
    /// itself; the target is not reached through it.
    /// </summary>
    public async Task<LatencyResult> CheckRealDelayAsync(Server server, Server target, CancellationTokenSource cancellationTokenSource)
    {
        using var client = new TcpClient();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(server.Host, server.Port, cancellationTokenSource.Token);
            return new LatencyResult((int)Math.Max(1, stopwatch.ElapsedMilliseconds), server);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return new LatencyResult(-1, server);
        }
    }
}

using ZalvaviaVPNLite.Core.Models.Data;

namespace ZalvaviaVPNLite.Core.Toolbox.Connection;

public interface ILatencyChecker
{
    Task<LatencyResult> CheckRealDelayAsync(Server server, Server target, CancellationTokenSource cancellationTokenSource);
}

/// <summary>
/// Latency in milliseconds, -1 when the server could not be reached.
/// </summary>
public record LatencyResult(int Latency, Server FromServer);

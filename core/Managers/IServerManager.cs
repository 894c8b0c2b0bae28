using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.Proxies;

namespace ZalvaviaVPNLite.Core.Managers;

public interface IServerManager
{
    /// <summary>
    /// Asks for an expanded country, after a ping has picked its server.
    /// </summary>
    event Action<string>? CountryExpansionRequested;

    Task<List<Node>> GetNodesAsync(bool isAutoDetect);
    List<Node> CreateServerNodesForCountry(string country, bool isTag);
    void DisconnectFromServer(IProxySetting proxySetting, string appId);
    Task EnableTunMode(string appId);
    Task PingNodeAsync(Node node, string appId);
    string GenerateSpeedTestConfigJson(List<Server> servers);
}

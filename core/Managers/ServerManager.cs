using System.Text.Json;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.Proxies;
using ZalvaviaVPNLite.Core.Services;
using ZalvaviaVPNLite.Core.Toolbox.Connection;

namespace ZalvaviaVPNLite.Core.Managers;

public class ServerManager : IServerManager
{
    private readonly IStateManager _stateManager;
    private readonly ApiClient _apiClient;
    private readonly ILatencyChecker _latencyChecker;
    private readonly TunAdapter _tunAdapter;

    public ServerManager(IStateManager stateManager, ApiClient apiClient, ILatencyChecker latencyChecker, TunAdapter tunAdapter)
    {
        _stateManager = stateManager;
        _apiClient = apiClient;
        _latencyChecker = latencyChecker;
        _tunAdapter = tunAdapter;
    }

    public event Action<string>? CountryExpansionRequested;

    /// <summary>
    /// The country and tag rows of the saved region, after the Smart Connect row that holds every
    /// server. An empty answer gives an empty list.
    /// </summary>
    public async Task<List<Node>> GetNodesAsync(bool isAutoDetect)
    {
        var serverState = _stateManager.ServerState;
        var result = await _apiClient.SendAsync<List<Node>?>(HttpMethod.Get,
            $"/nodes?region={_stateManager.SettingState.Region}&autoDetect={isAutoDetect}");
        var nodes = result.Data ?? [];

        // The same Smart Connect instance is kept across reloads, so the row in the list stays selectable.
        var smartConnectNode = serverState.SmartConnectNode ?? new Node
            { Name = "Smart Connect", Country = "Smart Connect", IsSmartConnect = true };
        smartConnectNode.Servers = nodes.SelectMany(node => node.Servers).ToList();
        serverState.SmartConnectNode = smartConnectNode;
        serverState.IsFirstLoad = !serverState.IsLoaded;
        serverState.IsLoaded = true;

        return nodes.Count == 0 ? [] : [smartConnectNode, .. nodes];
    }

    /// <summary>
    /// One server row for each server of the country (or tag) row in the list.
    /// </summary>
    public List<Node> CreateServerNodesForCountry(string country, bool isTag)
    {
        var group = _stateManager.ServerState.Nodes.FirstOrDefault(node =>
            !node.IsServer && node.Country == country && node.IsTag == isTag);
        if (group is null) return [];

        return group.Servers.Select(server => new Node
        {
            Name = server.Name,
            Country = country,
            IsServer = true,
            IsVip = group.IsVip,
            IsTag = isTag,
            ShowSVIP = group.ShowSVIP,
            Servers = [server]
        }).ToList();
    }

    public void DisconnectFromServer(IProxySetting proxySetting, string appId)
    {
        proxySetting.UnsetProxy();
        _stateManager.ServerState.ConnectionStatus = ConnectionStatusEnum.Disconnected;
    }

    public Task EnableTunMode(string appId)
    {
        return _tunAdapter.InstallAsync();
    }

    /// <summary>
    /// Picks the node's fastest server (the first when none answers) and asks for its country to
    /// be expanded.
    /// </summary>
    public async Task PingNodeAsync(Node node, string appId)
    {
        var results = await Task.WhenAll(node.Servers.Select(server =>
            _latencyChecker.CheckRealDelayAsync(server, server, new CancellationTokenSource(5000))));
        var fastest = results.Where(result => result.Latency > 0).MinBy(result => result.Latency);

        node.Latency = fastest?.Latency ?? -1;
        _stateManager.ServerState.CurrentSelectedServer = fastest?.FromServer ?? node.Servers.FirstOrDefault();
        CountryExpansionRequested?.Invoke(node.Country);
    }

    /// <summary>
    /// A VPN core config with one outbound per server, each behind its own local SOCKS port from
    /// 10800 on, routed by inbound tag.
    /// </summary>
    public string GenerateSpeedTestConfigJson(List<Server> servers)
    {
        var config = new
        {
            inbounds = servers.Select((_, i) => new
                { tag = $"in-{i}", listen = "127.0.0.1", port = 10800 + i, protocol = "socks" }),
            outbounds = servers.Select((server, i) => new
            {
                tag = $"out-{i}",
                protocol = "socks",
                settings = new { servers = new[] { new { address = server.Host, port = server.Port } } }
            }),
            routing = new
            {
                rules = servers.Select((_, i) => new
                    { type = "field", inboundTag = new[] { $"in-{i}" }, outboundTag = $"out-{i}" })
            }
        };
        return JsonSerializer.Serialize(config);
    }
}

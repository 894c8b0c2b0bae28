/*
 * Holds the shared server list, selection, connection status and load flags, raising a ReactiveUI
 * change notice for each property that changes. ServerManager fills SmartConnectNode and the load
 * flags when nodes are fetched, and sets the selected server after a ping. Reset returns
 * everything except the connection status and the refresh and suppress flags to its start values.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Models.Data;

namespace ZalvaviaVPNLite.Core.States;

public class ServerState : ReactiveObject, IServerState
{
    private ObservableCollection<Node> _nodes = [];
    private Node? _currentSelectedNode;
    private Server? _currentSelectedServer;
    private Node? _smartConnectNode;
    private ConnectionStatusEnum _connectionStatus;
    private bool _isRefreshing;
    private bool _isRetriggerConnect;
    private bool _isFirstLoad = true;
    private bool _isLoaded;
    private bool _suppressAutoLoadOnce;

    public ObservableCollection<Node> Nodes
    {
        get => _nodes;
        set => this.RaiseAndSetIfChanged(ref _nodes, value);
    }

    public Node? CurrentSelectedNode
    {
        get => _currentSelectedNode;
        set => this.RaiseAndSetIfChanged(ref _currentSelectedNode, value);
    }

    public Server? CurrentSelectedServer
    {
        get => _currentSelectedServer;
        set => this.RaiseAndSetIfChanged(ref _currentSelectedServer, value);
    }

    public Node? SmartConnectNode
    {
        get => _smartConnectNode;
        set => this.RaiseAndSetIfChanged(ref _smartConnectNode, value);
    }

    public ConnectionStatusEnum ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            this.RaiseAndSetIfChanged(ref _connectionStatus, value);
            // IsConnected has no setter, so its notice is raised here by hand; it is raised on
            // every set, even when the status did not change.
            this.RaisePropertyChanged(nameof(IsConnected));
        }
    }

    public bool IsConnected => ConnectionStatus == ConnectionStatusEnum.Connected;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => this.RaiseAndSetIfChanged(ref _isRefreshing, value);
    }

    public bool IsRetriggerConnect
    {
        get => _isRetriggerConnect;
        set => this.RaiseAndSetIfChanged(ref _isRetriggerConnect, value);
    }

    /// <summary>
    /// True until the first node load after start or Reset has been made.
    /// </summary>
    public bool IsFirstLoad
    {
        get => _isFirstLoad;
        set => this.RaiseAndSetIfChanged(ref _isFirstLoad, value);
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        set => this.RaiseAndSetIfChanged(ref _isLoaded, value);
    }

    public bool SuppressAutoLoadOnce
    {
        get => _suppressAutoLoadOnce;
        set => this.RaiseAndSetIfChanged(ref _suppressAutoLoadOnce, value);
    }

    /// <summary>
    /// Forgets the loaded nodes and the selection, so the next load starts as the first.
    /// </summary>
    public void Reset()
    {
        // A new empty collection replaces the old one, so views bound to Nodes get a change notice
        // for the property.
        Nodes = [];
        CurrentSelectedNode = null;
        CurrentSelectedServer = null;
        // Clearing SmartConnectNode makes the next GetNodesAsync build a new Smart Connect node.
        SmartConnectNode = null;
        IsRetriggerConnect = false;
        // With IsLoaded false, the next load sets IsFirstLoad to true again.
        IsLoaded = false;
        IsFirstLoad = true;
    }
}

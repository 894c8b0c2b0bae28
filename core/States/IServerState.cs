/*
 * The shared server list, selection and connection status that ServerManager and the UI read and
 * change; ServerState implements it with change notices, and Reset clears the list and the
 * selection.
 */
using System.Collections.ObjectModel;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Models.Data;

namespace ZalvaviaVPNLite.Core.States;

public interface IServerState
{
    ObservableCollection<Node> Nodes { get; set; }
    Node? CurrentSelectedNode { get; set; }
    Server? CurrentSelectedServer { get; set; }
    Node? SmartConnectNode { get; set; }
    ConnectionStatusEnum ConnectionStatus { get; set; }
    bool IsConnected { get; }
    bool IsRefreshing { get; set; }
    bool IsRetriggerConnect { get; set; }
    bool IsFirstLoad { get; set; }
    bool IsLoaded { get; set; }
    bool SuppressAutoLoadOnce { get; set; }
    void Reset();
}

/*
 * Drives the server list page: it loads nodes from the server manager into the shared flat list
 * StateManager.ServerState.Nodes, where country rows and the server rows of an expanded country
 * sit in display order. Reloads merge fresh data into the existing list by (Country, IsVip) key,
 * so bound rows keep their objects. They then check whether the selected node or connected server
 * still exists and pick a fallback. Expansion is tracked in ExpandedStates, which is rebuilt from
 * the list itself before each expand or toggle. Constructor subscriptions post state changes to
 * the UI thread, keeping selection enablement, the title text, the header image and the mirrored
 * selection in step.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using ZalvaviaVPNLite.Core.Constants;
using ZalvaviaVPNLite.Core.Enums;
using ZalvaviaVPNLite.Core.Helpers;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Models.Data;
using ZalvaviaVPNLite.Core.Toolbox.Connection;
using DravaTix.Desktop.Services;
using DravaTix.Desktop.Options;
using DravaTix.Desktop.States;
using Microsoft.Extensions.Options;
using ReactiveUI;
using ZalvaviaVPNLite.Core.Plugins;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.Localizations;

namespace DravaTix.Desktop.ViewModels;

public class ServerViewModel : AuthenticatedPageViewModel
{
    private readonly IServerManager _serverManager;
    private readonly IProcessManager _processManager;
    private readonly ILatencyChecker _latencyChecker;
    private readonly INotificationService _notificationService;
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Local mirror of StateManager.ServerState.CurrentSelectedNode for binding; the state
    /// subscription writes the field directly, while the public setter also pushes user choices
    /// back to state.
    /// </summary>
    private Node? _currentSelectedNode;
    private bool _enableServerSelection;
    private Bitmap? _headerImagePath;
    /// <summary>
    /// Guards _pingCancellationTokens, which latency tasks running on pool threads and CleanUp both
    /// touch.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Token sources of latency checks still in flight; each is added before its check starts and
    /// removed and disposed when the check ends, so CleanUp only sees live ones.
    /// </summary>
    private readonly List<CancellationTokenSource> _pingCancellationTokens = [];
    private string _serverTitleBar = string.Empty;
    /// <summary>
    /// Country name to expanded flag. It is mutated in place, so the property setter never fires
    /// for those changes; callers raise PropertyChanged for ExpandedStates themselves.
    /// </summary>
    private Dictionary<string, bool> _expandedStates = new();

    public ServerViewModel(
        IServerManager serverManager,
        IProcessManager processManager,
        IStateManager stateManager,
        ILatencyChecker latencyChecker,
        IWindowState windowState,
        INotificationService notificationService,
        IOptions<AppSettings> appSettingsOptions) : base(PageName.Server, stateManager, windowState)
    {
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _processManager = processManager ?? throw new ArgumentNullException(nameof(processManager));
        _latencyChecker = latencyChecker ?? throw new ArgumentNullException(nameof(latencyChecker));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _appSettings = appSettingsOptions.Value;
        
        // Requests from the server manager go to the one-way NodeCountryExpansion, so a request
        // never collapses an open country.
        _serverManager.CountryExpansionRequested += NodeCountryExpansion;
        
        // The command uses RefreshNodesAsync's default argument, so refreshes from it always ask
        // the server manager to auto-detect.
        this.RefreshNodesCommand = ReactiveCommand.CreateFromTask(async () => await RefreshNodesAsync());

        this.ToggleCountryExpansionCommand = ReactiveCommand.Create<string>(ToggleCountryExpansion);

        // Selection is enabled only in the settled Disconnected and Connected states, and the list
        // is flagged refreshing only while Connecting; any other status disables selection and
        // clears the flag. Updates are posted to the UI thread.
        this.WhenAnyValue(vm => vm.StateManager.ServerState.ConnectionStatus).Subscribe(status =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                EnableServerSelection = status is ConnectionStatusEnum.Disconnected or ConnectionStatusEnum.Connected;
                StateManager.ServerState.IsRefreshing = status == ConnectionStatusEnum.Connecting;
            });
        });

        this.WhenAnyValue(vm => vm.StateManager.ServerState.CurrentSelectedNode).Subscribe(node =>
        {
            // A null selection is ignored, so clearing the state's selection, as
            // CheckNodesDiffAsync does before reassigning, leaves the local mirror on the previous
            // node.
            if (node is null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Only selections flagged IsRetriggerConnect expand their country; paths that
                // merely rebind the selection to an equivalent row set the flag false first, so
                // the list layout stays as it is. The flag is read when the posted action runs.
                if (!string.IsNullOrEmpty(node.Country) && StateManager.ServerState.IsRetriggerConnect)
                {
                    NodeCountryExpansion(node.Country);
                }
                // The field is set directly: the setter would mark this change as a user choice.
                this.RaiseAndSetIfChanged(ref _currentSelectedNode, node, nameof(CurrentSelectedNode));
            });
        });

        this.WhenAnyValue(vm => vm.StateManager.SettingState.Language).Subscribe(_ =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Re-read on every language change so the title follows the current localization.
                ServerTitleBar = LocalizationManager.GetLocalizedString("ServerTitleBar_Text");
            });
        });
        
        this.WhenAnyValue(vm => vm.StateManager.UserState.User.IsSVIP).Subscribe(svip =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // SVIP users get a different header. The lookup first uses the active theme
                // variant, or the requested one when no actual variant is available, then a lookup
                // with a null variant. If neither yields a Bitmap, the previous image stays.
                var headerKey = svip ? "PageHeaderSVIPImage" : "PageHeaderImage";
                var variant = Avalonia.Application.Current?.ActualThemeVariant
                    ?? Avalonia.Application.Current?.RequestedThemeVariant;

                if (Avalonia.Application.Current?.Resources.TryGetResource(headerKey, variant, out var resource) == true &&
                    resource is Bitmap headerImage)
                {
                    HeaderImagePath = headerImage;
                }
                else if (Avalonia.Application.Current?.Resources.TryGetResource(headerKey, null, out var fallbackResource) == true &&
                         fallbackResource is Bitmap fallbackHeaderImage)
                {
                    HeaderImagePath = fallbackHeaderImage;
                }
            });
        });

        // Automatic loading happens only for an authenticated user while the suppress flag is
        // unset; LoadNodesAsync(false) also returns early when state is already marked loaded.
        if (!StateManager.ServerState.SuppressAutoLoadOnce && StateManager.UserState.IsAuthenticated)
        {
            // Loading runs on the UI thread, which owns the bound list. The suppress flag is set only
            // after the load completes, so later instances built afterwards skip the automatic load;
            // after a failure the next instance tries again.
            _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await LoadNodesAsync(false);
                    StateManager.ServerState.SuppressAutoLoadOnce = true;
                }
                catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException)
                {
                    // A socket-level HTTP failure is shown to the user as a network failure; any
                    // other failure, including the exception raised for an empty node list, is
                    // only logged.
                    LogHelper.Error("Failed to fetch nodes...");
                    _notificationService.Notify("MessageNetworkFailure_Text", NotificationType.Error);
                }
                catch (Exception)
                {
                    LogHelper.Error("Failed to fetch nodes...");
                }
            });
        }
    }

    public ReactiveCommand<Unit, Unit> RefreshNodesCommand { get; }
    
    public ReactiveCommand<string, Unit> ToggleCountryExpansionCommand { get; }

    /// <summary>
    /// Scroll callbacks invoked around row insertions and removals during expansion toggling; a
    /// null callback is simply skipped.
    /// </summary>
    public Action? RestoreScrollPosition { get; set; }

    public Action? SaveScrollPosition { get; set; }
    
    public Node? CurrentSelectedNode
    {
        get => _currentSelectedNode;
        // This is the user-selection path: IsRetriggerConnect is set before the node is published
        // to shared state, so the state subscription sees the flag and expands that node's
        // country. Setting null only updates the local field.
        set
        {
            this.RaiseAndSetIfChanged(ref _currentSelectedNode, value);
            if (value is not null)
            {
                StateManager.ServerState.IsRetriggerConnect = true;
                StateManager.ServerState.CurrentSelectedNode = value;
            }
        }
    }
    
    public bool EnableServerSelection
    {
        get => _enableServerSelection;
        set => this.RaiseAndSetIfChanged(ref _enableServerSelection, value);
    }

    public string ServerTitleBar
    {
        get => _serverTitleBar;
        set => this.RaiseAndSetIfChanged(ref _serverTitleBar, value);
    }

    public Dictionary<string, bool> ExpandedStates
    {
        get => _expandedStates;
        set => this.RaiseAndSetIfChanged(ref _expandedStates, value);
    }

    /// <summary>
    /// Holds the header Bitmap chosen by the SVIP subscription.
    /// </summary>
    public Bitmap? HeaderImagePath
    {
        get => _headerImagePath;
        set => this.RaiseAndSetIfChanged(ref _headerImagePath, value);
    }

    /// <summary>
    /// 刷新节点数据
    /// </summary>
    public async Task RefreshNodesAsync(bool isAutoDetect = true)
    {
        // Refreshing is flagged and selection disabled for the whole reload; the finally block
        // restores both whatever the outcome, including after exceptions that are only logged.
        StateManager.ServerState.IsRefreshing = true;
        EnableServerSelection = false;
        try
        {
            // Always a forced reload, so the IsLoaded shortcut in LoadNodesAsync is bypassed.
            // ExpandedStates is cleared inside the load, so its change is raised afterwards for
            // bindings.
            await LoadNodesAsync(true, isAutoDetect);
            this.RaisePropertyChanged(nameof(ExpandedStates));
            _notificationService.Notify("MessageRefreshNodesSuccess_Text", NotificationType.Success);
        }
        catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException)
        {
            // No success notice is shown on any failure path; only this socket-rooted case also
            // notifies the user.
            LogHelper.Error("Failed to fetch nodes...");
            _notificationService.Notify("MessageNetworkFailure_Text", NotificationType.Error);
        }
        catch (Exception)
        {
            LogHelper.Error("Failed to fetch nodes...");
        }
        finally
        {
            StateManager.ServerState.IsRefreshing = false;
            EnableServerSelection = true;
        }
    }

    /// <summary>
    /// 初始化节点数据
    /// </summary>
    public async Task InitializeNodesAsync()
    {
        // A forced reload without RefreshNodesAsync's handling: exceptions, including the
        // empty-list one, reach the caller, and no refreshing flag or notification is set.
        await LoadNodesAsync(true);
    }

    /// <summary>
    /// A first load replaces the collection; later loads drop all server rows and then merge by
    /// key, so existing country rows stay the same objects. With forceReload false the call is
    /// skipped when state is already marked loaded; isAutoDetect is passed on to GetNodesAsync.
    /// </summary>
    private async Task LoadNodesAsync(bool forceReload = false, bool isAutoDetect = true)
    {
        if (StateManager.ServerState.IsLoaded && !forceReload)
        {
            return;
        }
        
        try
        {
            LogHelper.Information("Start fetch the nodes...");
            var nodes = await _serverManager.GetNodesAsync(isAutoDetect);
            // Expansion state is reset before merging, because the server rows it described are
            // removed just below; UpdateNodeVisibility later resets the chevrons from this cleared
            // dictionary.
            ExpandedStates.Clear();

            if (nodes.Count > 0)
            {
                // 清除已连接后并且执行刷新服务器列表的动作导致错误
                if (StateManager.ServerState.Nodes.Count > 0)
                {
                    // Server rows are removed before the diff, so CheckNodesDiffAsync keys and
                    // reorders country rows only.
                    var serversToRemove = StateManager.ServerState.Nodes.Where(n => n.IsServer).ToList();
                    foreach (var server in serversToRemove)
                    {
                        StateManager.ServerState.Nodes.Remove(server);
                    }
                    await CheckNodesDiffAsync(nodes);
                    // Runs after the diff so chevrons match ExpandedStates as the diff left it:
                    // empty unless the connected-server branch re-expanded a country, in which
                    // case that country row shows ChevronDown and every other country row
                    // ChevronRight.
                    UpdateNodeVisibility();
                }
                else
                {
                    StateManager.ServerState.Nodes = new ObservableCollection<Node>(nodes);
                }
            }
            else
            {
                // An empty result is raised as a plain Exception, so the existing list is kept and
                // callers' general catch handles it.
                throw new Exception();
            }

            // On the first load the Smart Connect node becomes the selection, replacing whatever
            // the diff chose.
            if (StateManager.ServerState.IsFirstLoad)
            {
                StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.SmartConnectNode;
            }
        }
        catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException)
        {
            // Rethrown unchanged; other exception types also propagate, since there is no other
            // catch here.
            throw;
        }
    }

    /// <summary>
    /// Merges a fresh node list into the existing one in place so bound rows are reused. Rows are
    /// matched by the (Country, IsVip) pair, and duplicate pairs in either list make ToDictionary
    /// throw. Afterwards the current selection is checked against the new data and replaced by
    /// Smart Connect, a refreshed country row or a matching server row.
    /// </summary>
    private async Task CheckNodesDiffAsync(List<Node> nodes)
    {
        // Compare the nodes to determine the differences
        var oldNodes = StateManager.ServerState.Nodes.ToDictionary(node => (node.Country, node.IsVip), node => node);
        var newNodes = nodes.ToDictionary(node => (node.Country, node.IsVip), node => node);

        // Add new nodes
        var nodesToAdd = newNodes.Where(node => !oldNodes.ContainsKey(node.Key))
            .Select(nodeKvp => nodeKvp.Value).ToList();

        // Remove outdated nodes
        var nodesToRemove = oldNodes.Where(node =>
            !newNodes.ContainsKey(node.Key)).ToDictionary();

        // New VIP rows go right after the first row, so several new VIP rows end up in reverse of
        // their order in the new list; non-VIP rows are appended. The sort below then orders rows
        // by country.
        foreach (var node in nodesToAdd)
        {
            if (node.IsVip)
            {
                StateManager.ServerState.Nodes.Insert(1, node);
            }
            else
            {
                StateManager.ServerState.Nodes.Add(node);
            }
        }

        for (var i = 0; i < StateManager.ServerState.Nodes.Count; i++)
        {
            var node = StateManager.ServerState.Nodes[i];
            if (nodesToRemove.ContainsKey((node.Country, node.IsVip)))
            {
                // The i-- keeps the loop on the row that slid into the removed slot. The removed
                // row's key is absent from newNodes, so the update below skips it.
                StateManager.ServerState.Nodes.RemoveAt(i--);
            }

            if (newNodes.TryGetValue((node.Country, node.IsVip), out var newNode))
            {
                // Surviving and newly added rows take the new server lists, tags, flags and
                // sub-entries while keeping their object identity.
                node.Servers = newNode.Servers;
                node.Tags = newNode.Tags;
                node.ShowSVIP = newNode.ShowSVIP;
                node.Subnodes = newNode.Subnodes;
                node.SubServers = newNode.SubServers;
            }
        }

        // Optimize the sorting by creating a list of the desired order
        var countryOrder = nodes.Select(n => n.Country).ToList();
        // Rows are ordered by their country's first position in the new list, and a country
        // missing from it gets -1 and sorts first. OrderBy is stable, so a VIP and a non-VIP row
        // of one country keep their relative order. Example: current [A, B, C] with new order [C,
        // A, B] gives sorted [C, A, B]; at i = 0, C sits at 2 and Move(2, 0) yields [C, A, B],
        // with no further moves.
        var sortedNodes = StateManager.ServerState.Nodes.OrderBy(n => countryOrder.IndexOf(n.Country)).ToList();

        // Rearrange the current nodes to match the new order
        for (var i = 0; i < sortedNodes.Count; i++)
        {
            var node = sortedNodes[i];
            var oldIndex = StateManager.ServerState.Nodes.IndexOf(node);
            if (oldIndex != i)
            {
                // Move lets the bound ObservableCollection raise move notifications instead of a
                // reset.
                StateManager.ServerState.Nodes.Move(oldIndex, i);
            }
        }

        // Validate if the current server is still in the updated nodes
        var currentNode = StateManager.ServerState.CurrentSelectedNode;
        // A missing selection maps to the key (empty string, false); unless a node has that key,
        // the selection falls back to Smart Connect without triggering a reconnect.
        if (!newNodes.TryGetValue((currentNode?.Country ?? string.Empty, currentNode?.IsVip ?? false),
                out var newCurrentNode))
        {
            StateManager.ServerState.IsRetriggerConnect = false;
            StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.SmartConnectNode;
            return;
        }

#pragma warning disable CS8073
        // A matching key is not enough: some country row of that country must list a server with
        // the host and port of the selection's first server, otherwise Smart Connect is chosen.
        if (StateManager.ServerState.Nodes.Where(node =>
                !node.IsServer && node.Country == currentNode?.Country).FirstOrDefault(node =>
                node.Servers.Any(server =>
                    server.Host == currentNode?.Servers[0].Host && server.Port == currentNode?.Servers[0].Port)) is null)
        {
            StateManager.ServerState.IsRetriggerConnect = false;
            StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.SmartConnectNode;
            return;
        }
#pragma warning restore CS8073

        // When not connected no reconnect is needed: a selected country row is swapped for the
        // first refreshed row of that country in the list, while a selected server row is left as
        // it is.
        if (!StateManager.ServerState.IsConnected || StateManager.ServerState.CurrentSelectedNode is null)
        {
            if (StateManager.ServerState.CurrentSelectedNode is not null &&
                !StateManager.ServerState.CurrentSelectedNode.IsServer)
            {
                StateManager.ServerState.IsRetriggerConnect = false;
                StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.Nodes
                    .Where(node =>
                        !node.IsServer && node.Country == StateManager.ServerState.CurrentSelectedNode.Country)
                    .FirstOrDefault();
            }

            return;
        }

        // While connected, the current node is pinged before CurrentSelectedServer, the server in
        // use, is compared against the new node's servers.
        await _serverManager.PingNodeAsync(StateManager.ServerState.CurrentSelectedNode, _appSettings.AppId);
        var currentSelectedServer = StateManager.ServerState.CurrentSelectedServer;
        
        if (!newCurrentNode.Servers.Any(server =>
                server.Host == currentSelectedServer?.Host && server.Port == currentSelectedServer?.Port))
        {
            // The connected server is no longer listed for this country, so the new country row is
            // selected with IsRetriggerConnect set; assigning null first forces the selection
            // through two separate changes.
            StateManager.ServerState.IsRetriggerConnect = true;
            StateManager.ServerState.CurrentSelectedNode = null;
            StateManager.ServerState.CurrentSelectedNode = newCurrentNode;
        }
        else
        {
            // The connected server still exists, so its country is expanded to create server rows.
            // The selection is then rebound, without a reconnect, to the server row matching the
            // selected node's first host and port, skipping the row named Smart Connect. If no row
            // matches, the selection becomes null.
            NodeCountryExpansion(StateManager.ServerState.CurrentSelectedNode.Country);
            StateManager.ServerState.IsRetriggerConnect = false;
            StateManager.ServerState.CurrentSelectedNode = StateManager.ServerState.Nodes
                .Where(node => node.Name != "Smart Connect" && node.IsServer).FirstOrDefault(node =>
                    node.Servers.Any(server =>
                        server.Host == StateManager.ServerState.CurrentSelectedNode.Servers[0].Host &&
                        server.Port == StateManager.ServerState.CurrentSelectedNode.Servers[0].Port));
        }
    }

    /// <summary>
    /// Measures latency once for every server of one row per country through a temporary proxy
    /// process started from a speed-test config, keeping each country's best result. If the process
    /// does not start, it returns with no latency changed.
    /// </summary>
    private async Task PingNodesAsync()
    {
        // 一次性测速
        // The first row of a country is its country row; its server rows and a second (VIP) row of
        // the same country are left out, since latency is kept per country.
        var nodeDict = StateManager.ServerState.Nodes.Where(node => !node.IsSmartConnect)
            .DistinctBy(node => node.Country ?? "Unknown").ToDictionary(node => node.Country ?? "Unknown", node => node);
        var servers = nodeDict.SelectMany(node => node.Value.Servers).ToList();
        var configJson = _serverManager.GenerateSpeedTestConfigJson(servers);
        var processId = _processManager.StartXrayProcessWithJson(configJson);

        if (!processId.HasValue) return;

        Uri delayTestUrl = new("https://www.google.com/generate_204");
        List<Task> tasks = [];

        foreach (var server in servers)
        {
            tasks.Add(Task.Run(async () =>
            {
                // Each check gets a 10-second token source, registered under the lock so CleanUp
                // can cancel it.
                CancellationTokenSource cts = new(10000);
                lock (_lock)
                {
                    _pingCancellationTokens.Add(cts);
                }

                var latency = await _latencyChecker.CheckRealDelayAsync(server, new Server(delayTestUrl), cts);

                lock (_lock)
                {
                    _pingCancellationTokens.Remove(cts);
                    cts.Dispose();
                    // Keeps the smallest positive latency per country. A country with no value or
                    // -1 always takes the new result; otherwise a result of zero or less, or one
                    // that is not lower, is dropped. Example: current 120 and new 80 gives 80,
                    // while new 150 or -1 keeps 120.
                    if (nodeDict[server.Country].Latency is not null and not -1
                        && (latency.Latency <= 0 || latency.Latency >= nodeDict[server.Country].Latency))
                    {
                        return;
                    }

                    nodeDict[latency.FromServer.Country].Latency = latency.Latency;
                }
            }));
        }

        // Blocks the calling thread until every check task has completed.
        Task.WaitAll(tasks.ToArray());

#pragma warning disable CS8629
        var smartConnectNode = StateManager.ServerState.Nodes.FirstOrDefault(node => node.IsSmartConnect);
        if (smartConnectNode is not null)
        {
            // Smart Connect shows the lowest latency among rows whose value is set and not -1; if
            // there is none, FirstOrDefault leaves it null.
            smartConnectNode.Latency = StateManager.ServerState.Nodes
                .Where(node => node.Latency != null && node.Latency != -1)
                .Select(node => node.Latency)
                .OrderBy(latency => latency)
                .FirstOrDefault();
        }
#pragma warning restore CS8629

        // The proxy process is killed only after all checks and the Smart Connect update have
        // finished.
        _processManager.KillProcess(processId.Value, _appSettings.AppId);
    }

    public void CleanUp()
    {
        // This cancels every latency check still running. Each token source leaves the list when
        // its check ends.
        lock (_lock)
        {
            // Cancellation is requested for each registered source while the lock is held, so no
            // check can add or remove a source during the iteration.
            _pingCancellationTokens.ForEach(token => token.CancelAsync());
        }
    }
    
    /// <summary>
    /// Collapses every country except the given one: their server rows are removed and their
    /// country rows get ChevronRight. In ExpandedStates only existing keys change, the given
    /// country to true and the others to false. No key is added, and the given country's rows and
    /// icon are untouched.
    /// </summary>
    private void CountryCollapse(string country)
    {
        // 收集需要移除的服务器节点
        var nodesToRemove = StateManager.ServerState.Nodes
            .Where(n => n.IsServer && n.Country != country)
            .ToList();

        // 更新ExpandedStates字典中除了当前国家外的所有国家为折叠状态
        foreach (var key in ExpandedStates.Keys.ToList())
        {
            ExpandedStates[key] = key == country;
            // 找到对应的Country节点
            if (key != country)
            {
                var node = StateManager.ServerState.Nodes.FirstOrDefault(n => n.Country == key && !n.IsServer);
                if (node != null)
                {
                    node.ExpandIconKind = "ChevronRight";
                }
            }
        }

        // 移除服务器节点
        foreach (var node in nodesToRemove)
        {
            StateManager.ServerState.Nodes.Remove(node);
        }
    }

    /// <summary>
    /// 当点击国家时展开并生成服务器节点，再次点击则收起
    /// </summary>
    /// <param name="country"></param>
    private void ToggleCountryExpansion(string country)
    {
        // Empty names are ignored. ExpandedStates is rebuilt from the list first, so the toggle
        // direction follows which country currently has server rows rather than stale flags.
        if (string.IsNullOrEmpty(country)) return;
        CheckCorrectExpandCollapse();
        bool isCurrentlyExpanded = ExpandedStates.TryGetValue(country, out bool expanded) && expanded;
        ExpandedStates[country] = !isCurrentlyExpanded;
        var countryNode = StateManager.ServerState.Nodes.FirstOrDefault(n => n.Country == country && !n.IsServer);
        
        // Without a country row the flag is still recorded, but the list is unchanged and no
        // change is raised.
        if (countryNode == null) return;

        if (!isCurrentlyExpanded)
        {
            SaveScrollPosition?.Invoke();
            CountryCollapse(country);
            // Expand: Generate nodes for each subnode and insert them after the country node
            var newNodes = _serverManager.CreateServerNodesForCountry(country, countryNode.IsTag);
            var index = StateManager.ServerState.Nodes.IndexOf(countryNode);

            // If the row right after the country row is already one of its servers, nothing is
            // inserted, and the method returns before restoring scroll, updating the icon or
            // raising ExpandedStates.
            if (StateManager.ServerState.Nodes.Count > index + 1 &&
                StateManager.ServerState.Nodes[index + 1].IsServer &&
                StateManager.ServerState.Nodes[index + 1].Country == country)
            {
                return; // Node has already been expanded
            }
            
            for (var i = 0; i < newNodes.Count; i++)
            {
                // Inserting at index + 1 + i keeps the server rows in the order
                // CreateServerNodesForCountry returned. Example: a country row at 3 with two
                // servers puts them at 4 and 5.
                StateManager.ServerState.Nodes.Insert(index + 1 + i, newNodes[i]);
            }

            for (var i = 0; i < newNodes.Count; i++)
            {
                // If the selected server row matches an inserted row by first host, port and
                // country, with Smart Connect excluded, the selection moves to the new row object
                // with IsRetriggerConnect false, so the highlight follows without a reconnect or
                // re-expansion. Only the first match is taken.
                if (StateManager.ServerState.CurrentSelectedNode is not null && 
                    StateManager.ServerState.CurrentSelectedNode != StateManager.ServerState.SmartConnectNode &&
                    newNodes[i].Servers[0].Host == StateManager.ServerState.CurrentSelectedNode.Servers[0].Host &&
                    newNodes[i].Servers[0].Port == StateManager.ServerState.CurrentSelectedNode.Servers[0].Port &&
                    StateManager.ServerState.CurrentSelectedNode.IsServer &&
                    newNodes[i].Country == StateManager.ServerState.CurrentSelectedNode.Country &&
                    newNodes[i] is not null)
                {
                    StateManager.ServerState.IsRetriggerConnect = false;
                    StateManager.ServerState.CurrentSelectedNode = newNodes[i];
                    break;
                }
            }
            RestoreScrollPosition?.Invoke();
            countryNode.ExpandIconKind = "ChevronDown";
        }
        else
        {
            SaveScrollPosition?.Invoke();
            // Collapse: Remove nodes belonging to this country
            foreach (var node in StateManager.ServerState.Nodes
                         .Where(n => n.IsServer && n.Country == country && n.IsTag == countryNode.IsTag).ToList())
            {
                StateManager.ServerState.Nodes.Remove(node);
            }
            RestoreScrollPosition?.Invoke();
            countryNode.ExpandIconKind = "ChevronRight";
        }

        // Raised explicitly because the dictionary was changed in place.
        this.RaisePropertyChanged(nameof(ExpandedStates));
    }

    /// <summary>
    /// One-way expansion used for requests from the server manager, for selection changes and
    /// during reloads. It never collapses and skips the Smart Connect entry. Unlike
    /// ToggleCountryExpansion, it does no scroll saving and no selection rebinding. After
    /// CheckCorrectExpandCollapse, an already expanded country returns with nothing changed.
    /// </summary>
    public void NodeCountryExpansion(string country)
    {
        if (string.IsNullOrEmpty(country) || country == "Smart Connect") return;
        CheckCorrectExpandCollapse();
        var isCurrentlyExpanded = ExpandedStates.TryGetValue(country, out var expanded) && expanded;
        if (isCurrentlyExpanded) return;
        // The flag is set before the country row is looked up, so it stays true even if no such
        // row exists.
        ExpandedStates[country] = !isCurrentlyExpanded;
        var countryNode = StateManager.ServerState.Nodes.FirstOrDefault(n => n.Country == country && !n.IsServer);
        if (countryNode == null) return;
        
        if (!isCurrentlyExpanded)
        {
            CountryCollapse(country);
            
            // Expand: Generate nodes for each subnode and insert them after the country node
            var newNodes = _serverManager.CreateServerNodesForCountry(country, countryNode.IsTag);
            var index = StateManager.ServerState.Nodes.IndexOf(countryNode);

            if (StateManager.ServerState.Nodes.Count > index + 1 &&
                StateManager.ServerState.Nodes[index + 1].IsServer &&
                StateManager.ServerState.Nodes[index + 1].Country == country)
            {
                return; // Node has already been expanded
            }

            for (var i = 0; i < newNodes.Count; i++)
            {
                StateManager.ServerState.Nodes.Insert(index + 1 + i, newNodes[i]);
            }

            countryNode.ExpandIconKind = "ChevronDown";
        }
        
        this.RaisePropertyChanged(nameof(ExpandedStates));
    }

    /// <summary>
    /// Only country rows get an icon: ChevronDown when their country is marked expanded, otherwise
    /// ChevronRight, including countries with no entry.
    /// </summary>
    private void UpdateNodeVisibility()
    {
        foreach (var node in StateManager.ServerState.Nodes)
        {
            if (!node.IsServer)
            {
                if (ExpandedStates.TryGetValue(node.Country, out var isExpanded))
                {
                    node.ExpandIconKind = isExpanded ? "ChevronDown" : "ChevronRight";
                }
                else
                {
                    node.ExpandIconKind = "ChevronRight";

                }
            }
        }
    }
    
    private void CheckCorrectExpandCollapse()
    {
        // Replaces ExpandedStates with what the list shows: only the country of the first server
        // row is marked expanded, matching the expansion paths, which remove other countries'
        // server rows before inserting. With no server rows the dictionary ends up empty.
        ExpandedStates.Clear();
        var serverNode = StateManager.ServerState.Nodes.FirstOrDefault(n => n.IsServer);
        if (serverNode is not null)
        {
            ExpandedStates[serverNode.Country] = true;
        }
    }
}

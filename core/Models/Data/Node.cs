using ReactiveUI;

namespace ZalvaviaVPNLite.Core.Models.Data;

/// <summary>
/// A row of the server list: Smart Connect, a country or tag group, or one server of it
/// (IsServer).
/// </summary>
public class Node : ReactiveObject
{
    private string _expandIconKind = "ChevronRight";
    private int? _latency;

    public string Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public bool IsVip { get; set; }
    public bool IsServer { get; set; }
    public bool IsSmartConnect { get; set; }
    public bool IsTag { get; set; }
    public bool ShowSVIP { get; set; }
    public List<Server> Servers { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    public List<Node> Subnodes { get; set; } = [];
    public List<Server> SubServers { get; set; } = [];

    public int? Latency
    {
        get => _latency;
        set => this.RaiseAndSetIfChanged(ref _latency, value);
    }

    public string ExpandIconKind
    {
        get => _expandIconKind;
        set => this.RaiseAndSetIfChanged(ref _expandIconKind, value);
    }
}

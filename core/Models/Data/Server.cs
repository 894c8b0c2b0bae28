namespace ZalvaviaVPNLite.Core.Models.Data;

public class Server
{
    public Server()
    {
    }

    /// <summary>
    /// A server at the host and port of the URL, used as a latency target.
    /// </summary>
    public Server(Uri uri)
    {
        Host = uri.Host;
        Port = uri.Port;
        Name = uri.Host;
    }

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

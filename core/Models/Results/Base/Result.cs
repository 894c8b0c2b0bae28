namespace ZalvaviaVPNLite.Core.Models.Results.Base;

public class Result
{
    /// <summary>
    /// A resource key, or null.
    /// </summary>
    public string? Message { get; set; }
}

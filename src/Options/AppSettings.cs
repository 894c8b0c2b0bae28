/*
 * Holds the app id, source id and RSA public key read from configuration; each must be set when
 * the object is built.
 */
using ZalvaviaVPNLite.Core.Options;

namespace DravaTix.Desktop.Options;

public class AppSettings:IAppSettings
{
    public required string AppId { get; set; }
    public required int SourceId { get; set; }
    public required string RsaPublicKey { get; set; }
}

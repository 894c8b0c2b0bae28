/*
 * App identity values, including the PEM public key that encrypts registration passwords.
 */
namespace ZalvaviaVPNLite.Core.Options;

public interface IAppSettings
{
    string AppId { get; }
    int SourceId { get; }
    string RsaPublicKey { get; }
}

/*
 * Connection phases; ServerState.IsConnected is true only for Connected.
 */
namespace ZalvaviaVPNLite.Core.Enums;

public enum ConnectionStatusEnum
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting
}

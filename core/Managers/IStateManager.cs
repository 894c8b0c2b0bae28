/*
 * Gives access to the four shared state objects that the managers read and change.
 */
using ZalvaviaVPNLite.Core.States;

namespace ZalvaviaVPNLite.Core.Managers;

public interface IStateManager
{
    AppState AppState { get; }
    IServerState ServerState { get; }
    SettingState SettingState { get; }
    UserState UserState { get; }
}

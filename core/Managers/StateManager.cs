using ReactiveUI;
using ZalvaviaVPNLite.Core.States;

namespace ZalvaviaVPNLite.Core.Managers;

public class StateManager : ReactiveObject, IStateManager
{
    /// <summary>
    /// Takes the one ServerState that is also handed out as IServerState.
    /// </summary>
    public StateManager(ServerState serverState)
    {
        ServerState = serverState;
    }

    public AppState AppState { get; } = new();
    public IServerState ServerState { get; }
    public SettingState SettingState { get; } = new();
    public UserState UserState { get; } = new();
}

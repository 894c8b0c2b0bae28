using ReactiveUI;
using ZalvaviaVPNLite.Core.Managers;
using ZalvaviaVPNLite.Core.Models.Data;

namespace ZalvaviaVPNLite.Core.States;

public class UserState : ReactiveObject
{
    private User _user = new();
    private bool _isAuthenticated;

    public User User => _user;

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        set => this.RaiseAndSetIfChanged(ref _isAuthenticated, value);
    }

    /// <summary>
    /// The bearer token of the signed-in user.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// A duration already fetched, used once by the next load instead of a request.
    /// </summary>
    public UserManager.VipDurationInfo? RemainingVipDuration { get; set; }

    /// <summary>
    /// Notifies even when the same user is set again, so watchers of its flags re-run.
    /// </summary>
    public void SetUser(User user)
    {
        _user = user;
        this.RaisePropertyChanged(nameof(User));
    }
}

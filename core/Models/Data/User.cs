/*
 * The signed-in user's profile flags, each raising a ReactiveUI change notice only when its value
 * actually changes.
 */
using ReactiveUI;

namespace ZalvaviaVPNLite.Core.Models.Data;

public class User : ReactiveObject
{
    private string _externalId = string.Empty;
    private string _email = string.Empty;
    private bool _isEmailVerified;
    private bool _isVip;
    private bool _isSvip;
    private bool _isNew;

    public string ExternalId
    {
        get => _externalId;
        set => this.RaiseAndSetIfChanged(ref _externalId, value);
    }

    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    public bool IsEmailVerified
    {
        get => _isEmailVerified;
        set => this.RaiseAndSetIfChanged(ref _isEmailVerified, value);
    }

    /// <summary>
    /// Set from the remaining durations by UserManager; an account with only SVIP time also counts
    /// as VIP.
    /// </summary>
    public bool IsVIP
    {
        get => _isVip;
        set => this.RaiseAndSetIfChanged(ref _isVip, value);
    }

    public bool IsSVIP
    {
        get => _isSvip;
        set => this.RaiseAndSetIfChanged(ref _isSvip, value);
    }

    /// <summary>
    /// Set from the register answer's data when a new account signs in.
    /// </summary>
    public bool IsNew
    {
        get => _isNew;
        set => this.RaiseAndSetIfChanged(ref _isNew, value);
    }
}

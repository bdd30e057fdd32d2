namespace LansaVio.Core.Response;

/// <summary>
/// One logged-on interactive/remote session: who, which session id,
/// whether it is the local console or a remote session, where it connects
/// from, how long it has been idle and whether it is locked.
/// </summary>
public sealed record UserSession(int Id, string Account, bool Console, string? ClientAddress, TimeSpan Idle, bool Locked)
{
    /// <summary>
    /// Every non-console session counts as remote, so a session that is not flagged Console is
    /// reported as remote.
    /// </summary>
    public bool Remote => !Console;
}

/// <summary>Outcome of asking the lock screen to show a banner, and who
/// cancelled it, if anyone.</summary>
public sealed record BannerResult(BannerOutcome Outcome, string? CancelledBy = null);

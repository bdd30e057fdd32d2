using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using LansaVio.Core.Licensing;

namespace LansaVio.Core.Response;

/// <summary>The platform's user sessions: listing them, finding a process's
/// session, signing off, locking the console and showing a banner.</summary>
public interface ISessionControl
{
    IReadOnlyList<UserSession> Sessions();

    /// <summary>
    /// Null when the process's session cannot be found.
    /// </summary>
    int? SessionOf(long processId);

    Task<string> SignOffAsync(int sessionId, CancellationToken token);

    Task<string> LockConsoleAsync(int sessionId, CancellationToken token);

    /// <summary>
    /// verifyPin is called with each entered PIN; returning true cancels the pending action.
    /// </summary>
    Task<BannerResult> ShowBannerAsync(int sessionId, string message, TimeSpan duration, Func<string, bool> verifyPin, CancellationToken token);
}

/// <summary>How the console-access response reaches an operator. This
/// interface is the seam between deciding (which the managed core owns) and
/// reaching a person (which the platform layer implements).</summary>
public interface ISessionLockReporter
{
    /// <summary>Returns whether anyone was PLAUSIBLY reached. The boolean
    /// CANNOT mean "seen": it means a person was likely there to see it, and
    /// a false is not a refusal.</summary>
    bool Report(SessionLockEvent entry);
}

/// <summary>Result codes of a session lock decision.</summary>
public static class SessionLockCodes
{
    /// <summary>
    /// Stable wire strings; renaming one changes what logs and reports show.
    /// </summary>
    public const string Disabled = "disabled", StopFile = "stop_file", StandDown = "stand_down", ServerUnreachable = "server_unreachable",
        WeakSignal = "weak_signal", SessionsUnreadable = "sessions_unreadable", NoSession = "no_session", Ambiguous = "ambiguous",
        NeverLock = "never_lock", Cooldown = "cooldown", AlreadyActed = "already_acted", SharedAddress = "shared_address",
        OwnerActive = "owner_active", AlreadyLocked = "already_locked", BannerUnavailable = "banner_unavailable", Cancelled = "cancelled",
        DryRun = "dry_run", SignedOff = "signed_off", Locked = "locked", ActionFailed = "action_failed";
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using LansaVio.Core.Response;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// The session control the LocalSystem service uses: sessions and sign-off through the
/// firewall helper when there is one, locks and banners through the tray of each session.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SensorSessionControl : ISessionControl
{
    /// <summary>How long Windows has to show a session locked after its tray reports the lock.</summary>
    public static readonly TimeSpan LockConfirmLimit = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Network logon type for LogonUserW: it checks the password without starting an interactive
    /// session.
    /// </summary>
    private const int LogonNetwork = 3;
    private const int ProviderDefault = 0;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUserW(
        string user, string? domain, string password, int logonType, int provider,
        out SafeAccessTokenHandle token);

    private readonly SessionLockTrayBroker broker;
    private readonly FirewallHelperClient? helper;
    private readonly WindowsSessionControl inProcessSessions = new();

    public SensorSessionControl(SessionLockTrayBroker broker, FirewallHelperClient? helper)
    {
        this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
        this.helper = helper;
    }

    /// <summary>
    /// The sessions, each with the idle time its tray reports; a session whose tray
    /// reports none keeps the idle time it came with.
    /// </summary>
    public IReadOnlyList<UserSession> Sessions() =>
        Raw().Select(session => broker.IdleOf(session.Id) is { } idle
            ? session with { Idle = idle }
            : session).ToList();

    public int? SessionOf(long processId)
    {
        // Without the helper, the process-to-session lookup falls back to the in-process Windows
        // session control.
        if (helper is null) return inProcessSessions.SessionOf(processId);
        // A helper failure means the session is unknown, so it returns null instead of throwing.
        try { return helper.SessionsAsync(processId, CancellationToken.None).GetAwaiter().GetResult().Reached; }
        catch (BlockExecutorException) { return null; }
    }

    private IReadOnlyList<UserSession> Raw()
    {
        // Raw sessions carry no tray idle times; Sessions() overlays those.
        if (helper is null) return inProcessSessions.Sessions();
        try { return helper.SessionsAsync(null, CancellationToken.None).GetAwaiter().GetResult().Sessions; }
        catch (BlockExecutorException e) { throw new InvalidOperationException($"the firewall helper could not read the sessions: {e.Message}", e); }
    }

    public async Task<string?> SignOffAsync(int sessionId, CancellationToken token)
    {
        // Through the helper, sign-off needs the session's client address, so a session that is
        // gone or has none throws instead of signing off the wrong one.
        if (helper is null) return await inProcessSessions.SignOffAsync(sessionId, token).ConfigureAwait(false);
        var address = Raw()
            .FirstOrDefault(session => session.Id == sessionId)?.ClientAddress
            ?? throw new InvalidOperationException($"session {sessionId} has no client address");
        return await helper.SignOffAsync(sessionId, address, token).ConfigureAwait(false);
    }

    public async Task<string?> LockConsoleAsync(int sessionId, CancellationToken token)
    {
        // The tray of the session makes the call.
        if (!await broker.RequestLockAsync(sessionId, token).ConfigureAwait(false))
            throw new InvalidOperationException(
                $"the tray of session {sessionId} did not lock it (is lansavio-tray running?)");
        // Publish-with-receipt: the tray said so, and Windows agrees.
        var until = DateTimeOffset.UtcNow + LockConfirmLimit;
        // This polls every 250 ms for up to 20 seconds, so about 80 reads of the session list, and
        // returns on the first one that shows the session locked.
        while (DateTimeOffset.UtcNow < until)
        {
            var session = Raw().FirstOrDefault(s => s.Id == sessionId);
            if (session is not null && session.Locked)
                return $"LockWorkStation in session {sessionId}, confirmed by WTS";
            await Task.Delay(250, token).ConfigureAwait(false);
        }
        throw new InvalidOperationException(
            $"the tray reported the lock, but Windows does not show session {sessionId} locked");
    }

    public Task<BannerResult> ShowBannerAsync(
        int sessionId, string message, TimeSpan duration, Func<string, bool> verifyPin, CancellationToken token) =>
        broker.ShowBannerAsync(sessionId, message, duration, verifyPin, token);

    /// <summary>
    /// Returns false on a failed logon. An administrator passes for any session; anyone else passes
    /// only as the session's own account.
    /// </summary>
    public bool VerifyCredentials(string user, string password, int sessionId)
    {
        // A backslash names the domain, an at-sign is a user principal name;
        // a bare name is a local account.
        (string? domain, string name) = user.Contains('\\', StringComparison.Ordinal)
            ? (user[..user.IndexOf('\\', StringComparison.Ordinal)], user[(user.IndexOf('\\', StringComparison.Ordinal) + 1)..])
            : user.Contains('@', StringComparison.Ordinal) ? (null, user) : (".", user);
        // A bare name gets "." as its domain, the local machine. A UPN gets a null domain, because
        // the name already carries it.
        if (!LogonUserW(name, domain, password, LogonNetwork, ProviderDefault, out var token)) return false;
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            // An administrator's credentials pass. Anyone else must resolve to the
            // same SID as the account signed in to the session.
            if (new WindowsPrincipal(identity).IsInRole(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null))) return true;
            // An unknown session or one with no account rejects every non-administrator.
            var expected = Raw().FirstOrDefault(session => session.Id == sessionId)?.Account;
            // An account name that no longer maps to a SID counts as a mismatch, not an error.
            try { return expected is not null && identity.User?.Equals(new NTAccount(expected).Translate(typeof(SecurityIdentifier))) == true; }
            catch (IdentityNotMappedException) { return false; }
        }
    }
}

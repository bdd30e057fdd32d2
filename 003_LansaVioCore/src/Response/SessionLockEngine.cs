using System.Globalization;
using System.Text.Json;
using LansaVio.Core.Deception;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Core.Response;

/// <summary>
/// Acts on a triggered decoy that came from a signed-in user session (lock the console, or sign off a remote
/// session and block its address), and watches for the owner unlocking a console it locked.
///
/// A console is never locked without the warning banner on it, and never while the owner is using it. A remote
/// session is only signed off when a block of its address would be accepted and no other session shares that address.
/// A trigger that maps to several sessions acts on none of them.
/// </summary>
public sealed partial class SessionLockEngine : IDisposable
{
    internal sealed class StoredState
    {
        public DateTimeOffset? LastUnlockUtc { get; set; }

        /// <summary>Sessions already acted on, with when.</summary>
        public Dictionary<string, DateTimeOffset> Acted { get; set; } = new(StringComparer.Ordinal);

        /// <summary>Consoles LansaVio locked, with when, so a later unlock can be recorded.</summary>
        public Dictionary<string, DateTimeOffset> Locked { get; set; } = new(StringComparer.Ordinal);
    }

    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly ResponseEngine response;
    private readonly ISessionControl sessions;
    private readonly ISessionLockReporter reporter;
    private readonly Func<CancellationToken, Task<SessionLockPolicy>>? confirm;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ResponseAudit audit;
    private readonly string statePath;
    private readonly StoredState state;
    private SessionLockPolicy policy = SessionLockPolicy.Off;
    private long actions;
    private long refusals;
    private long reportFailures;
    private string? lastCode;

    public SessionLockEngine(ResponseEngine response, string stateDirectory, ISessionControl sessions, ISessionLockReporter reporter, Func<CancellationToken, Task<SessionLockPolicy>>? confirm = null, TimeSpan? maxAge = null)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        this.response = response;
        this.sessions = sessions;
        this.reporter = reporter;
        this.confirm = confirm;
        // A missing, zero or negative maxAge falls back to the policy default.
        MaxAge = maxAge is { } age && age > TimeSpan.Zero ? age : SessionLockPolicy.MaxAge;
        var directory = Path.Combine(stateDirectory, "response");
        Directory.CreateDirectory(directory);
        // The audit file is handed a 4 MiB size, 4 * 1024 * 1024 = 4,194,304 bytes.
        audit = new ResponseAudit(directory, ResponseAudit.MaxBytes);
        statePath = Path.Combine(directory, "session-lock.json");
        state = Load(statePath);
    }

    public TimeSpan MaxAge { get; }

    public string AuditPath => audit.FilePath;

    public SessionLockPolicy Policy => policy;

    /// <summary>Replaces the policy.</summary>
    public void Apply(SessionLockPolicy newPolicy)
    {
        policy = newPolicy ?? throw new ArgumentNullException(nameof(newPolicy));
    }

    /// <summary>Decides what a decoy triggered by a signed-in session should do about it, and then does it.</summary>
    public async Task<SessionLockDecision> ConsiderAsync(Detection detection, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(detection);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await DecideAsync(detection, now, token).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Called when a console lock was dismissed, so the owner came back. That starts the cooldown.
    /// </summary>
    public void RecordUnlock(int sessionId, string account, DateTimeOffset at)
    {
        gate.Wait();
        try
        {
            state.LastUnlockUtc = at;
            // The lookup is only for the audit's locked_at; the unlock and cooldown are recorded
            // whether or not this session was acted on.
            var found = state.Acted.TryGetValue(sessionId.ToString(CultureInfo.InvariantCulture), out var previous);
            // The unlock time is saved before the audit line and report, so the cooldown survives
            // a restart even if reporting fails.
            Save();
            var session = new UserSession(sessionId, account, true, null, TimeSpan.Zero, false);
            // The cooldown end is computed from the unlock time and is not stored; it is shown
            // here only for the record.
            audit.Write(at, "session_unlocked", new Dictionary<string, object?> { ["session"] = sessionId, ["by"] = Printable(account, 104), ["locked_at"] = found ? Stamp(previous) : null, ["cooldown_until"] = Stamp(at + SessionLockPolicy.Cooldown) });
            Send(new SessionLockEvent(at, "unlocked", "cooldown", "unlocked (or signed in again) by " + Printable(account, 104) + "; no automatic lock until " + Stamp(at + SessionLockPolicy.Cooldown), null, session, Printable(account, 104)));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Called every sweep. Records an unlock for each console LansaVio locked that is no longer locked, and forgets
    /// those that are gone.
    /// </summary>
    public bool Observe(Func<IReadOnlyList<UserSession>> read, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(read);
        var changed = new List<UserSession>();
        // This does not wait. If the gate is held (a decision or unlock is in progress), the sweep
        // returns false and tries again next time rather than blocking.
        if (!gate.Wait(0))
        {
            return false;
        }

        try
        {
            // With nothing locked there is nothing to compare, so the session list is not read at
            // all.
            if (state.Locked.Count == 0)
            {
                return true;
            }

            var current = read();
            foreach (var key in state.Locked.Keys.ToList())
            {
                // Keys are session ids written with the invariant culture, so the comparison must
                // format the same way. For example, id 3 is stored as "3".
                var item = current.FirstOrDefault(other => other.Id.ToString(CultureInfo.InvariantCulture) == key);
                if (item is null)
                {
                    // A session that no longer exists cannot be unlocked by its owner, so it is
                    // dropped with no unlock recorded and no cooldown started.
                    state.Locked.Remove(key);
                }
                else if (!item.Locked)
                {
                    state.Locked.Remove(key);
                    changed.Add(item);
                }
            }

            if (changed.Count > 0)
            {
                Save();
            }
        }
        finally
        {
            gate.Release();
        }

        // Unlocks are recorded after the gate is released, because RecordUnlock takes the gate
        // itself and SemaphoreSlim(1, 1) is not reentrant; calling it inside the try would
        // deadlock.
        foreach (var item in changed)
        {
            RecordUnlock(item.Id, item.Account, now);
        }

        return true;
    }

    public IReadOnlyDictionary<string, object?> Status()
    {
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enabled"] = policy.Enabled,
            ["stand_down"] = policy.StandDown,
            ["confirmed_utc"] = policy.ConfirmedUtc == DateTimeOffset.MinValue ? null : Stamp(policy.ConfirmedUtc),
            ["never_lock_accounts"] = policy.NeverLock.Count,
            ["cancel_pin"] = policy.CancelPinHash is not null,
            ["actions"] = actions,
            ["refusals"] = refusals,
            ["report_failures"] = reportFailures,
            ["last_code"] = lastCode,
            ["last_unlock_utc"] = state.LastUnlockUtc is DateTimeOffset lastUnlock ? Stamp(lastUnlock) : null,
            // The number of consoles LansaVio has locked and not seen unlocked since.
            ["locked_by_lansavio"] = state.Locked.Count
        };
    }

    public void Dispose()
    {
        gate.Dispose();
    }

    private async Task<SessionLockDecision> RemoteAsync(SessionLockTrigger trigger, UserSession session, IReadOnlyList<UserSession> current, DateTimeOffset now, CancellationToken token)
    {
        var clientAddress = session.ClientAddress;
        if (clientAddress is null || ResponseAddress.Canonical(clientAddress, out _) is not { } address)
        {
            return Refuse(now, "no_session", "the remote session has no client address to block", trigger, session);
        }

        var text = address.ToString();
        // The address is compared in canonical text form on both sides, so two spellings of one
        // address still count as shared. The session's own id is excluded, so only another session
        // sharing the address causes a refusal.
        if (current.Any(other => other.Id != session.Id && other.ClientAddress is { } shared && ResponseAddress.Canonical(shared, out _)?.ToString() == text))
        {
            return Refuse(now, "shared_address", "another session also connects from " + text + " (it may be the person fixing the attack); the server is alerted instead", trigger, session);
        }

        // The block is checked before the sign-off, so a session is never ended when its address
        // could not be blocked afterwards.
        var refusal = response.Preflight(text, text);
        if (refusal is not null)
        {
            return Refuse(now, refusal.Code, "a block of " + text + " would be refused, so the session is not ended: " + refusal.Reason, trigger, session);
        }

        // A dry run stops only after the shared-address and preflight checks, so its
        // would_sign_off shows what a live run would actually do.
        if (response.DryRun)
        {
            return Done(now, "would_sign_off", "dry_run", "dry run: would sign off session " + session.Id + " and block " + text, trigger, session, false);
        }

        string detail;
        try
        {
            // A failure to sign off ends the attempt before any block request is sent.
            detail = await sessions.SignOffAsync(session.Id, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            return Refuse(now, "action_failed", "signing off session " + session.Id + " failed: " + Printable(exception.GetType().Name + ": " + exception.Message, 200), trigger, session);
        }

        // Blocking the address afterwards is what keeps it out: signing off alone only ends the current session, and
        // the next connection from the same address would get a new one.
        var block = await response.ConsiderAsync(new BlockRequest(text, "session_lock: " + trigger.Category, TimeSpan.Zero, "in"), now, token).ConfigureAwait(false);
        // The sign-off has already happened, so the decision counts as acted on even when the
        // block's own code reports it was not applied; that code is carried in the reason and in
        // Block.
        return Done(now, "signed_off", "signed_off", "signed off remote session " + session.Id + " from " + text + " (" + Printable(detail, 120) + "); block: " + block.Code, trigger, session, true) with { Block = block };
    }

    private async Task<SessionLockDecision> ConsoleAsync(SessionLockTrigger trigger, UserSession session, DateTimeOffset now, CancellationToken token)
    {
        if (session.Locked)
        {
            return Done(now, "alert", "already_locked", "the console is already locked; the server is alerted", trigger, session, false);
        }

        // Locking is for an attacker using a computer the owner has walked away from.
        if (session.Idle < policy.IdleAfter)
        {
            return Done(now, "alert", "owner_active", "the owner is using the console (input " + ((int)session.Idle.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s ago): never locked automatically; an administrator decides", trigger, session, false);
        }

        if (response.DryRun)
        {
            return Done(now, "would_lock", "dry_run", "dry run: would show the banner and lock the console", trigger, session, false);
        }

        BannerResult banner;
        try
        {
            // The warning is shown in the interactive session itself; the PIN lets the owner cancel the lock.
            banner = await sessions.ShowBannerAsync(session.Id, "LansaVio will lock this computer in 30 seconds: a decoy was touched (" + trigger.Category + "). Enter your PIN or sign in to cancel.", SessionLockPolicy.BannerTime, policy.VerifyPin, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            // Failing open here would mean locking the console with nothing on it; failing closed means alerting the admin.
            banner = new BannerResult(BannerOutcome.Unavailable, null);
        }

        // Cancelled is checked before Elapsed, because the owner cancelling through the banner must
        // end the attempt without a lock.
        if (banner.Outcome == BannerOutcome.Cancelled)
        {
            return Done(now, "lock_cancelled", "cancelled", "the lock was cancelled at the console by " + Printable(banner.CancelledBy ?? "unknown", 104), trigger, session, false, banner.CancelledBy);
        }

        // Any outcome other than Elapsed (the banner stood its full time uncancelled), including
        // the Unavailable set by the catch above, refuses the lock.
        if (banner.Outcome != BannerOutcome.Elapsed)
        {
            return Refuse(now, "banner_unavailable", "the warning banner could not be shown, so the console is not locked blind; the server is alerted", trigger, session);
        }

        try
        {
            var lockDetail = await sessions.LockConsoleAsync(session.Id, token).ConfigureAwait(false);
            // This is recorded only after LockConsoleAsync returns, so a failed lock never leaves
            // an entry that Observe would later report as an unlock. Done saves the state because
            // acted is true.
            state.Locked[session.Id.ToString(CultureInfo.InvariantCulture)] = now;
            return Done(now, "locked", "locked", "locked the console with the Windows lock (" + Printable(lockDetail, 120) + ")", trigger, session, true);
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            return Refuse(now, "action_failed", "locking the console failed: " + Printable(exception.GetType().Name + ": " + exception.Message, 200), trigger, session);
        }
    }

    /// <summary>
    /// Maps the trigger onto a signed-in session. Never returns several; a trigger naming more than one is reported as such and
    /// nothing is acted on.
    /// </summary>
    private (UserSession? Session, (string Code, string Reason)? ) Resolve(SessionLockTrigger trigger, IReadOnlyList<UserSession> current)
    {
        List<UserSession> matches;
        if (trigger.Source is { } source)
        {
            var text = ResponseAddress.Canonical(source, out _)?.ToString();
            // A source address matches only remote sessions, and both sides are canonicalised. If
            // the source does not parse, text is null and no session with a parsable address
            // matches it.
            matches = current.Where(item => item.Remote && item.ClientAddress is { } client && ResponseAddress.Canonical(client, out _)?.ToString() == text).ToList();
        }
        else if (trigger.ProcessId is > 0 and var pid && sessions.SessionOf(pid) is { } ownerSessionId)
        {
            matches = current.Where(item => item.Id == ownerSessionId).ToList();
        }
        else if (trigger.Account is { } account)
        {
            var wanted = DecoyAccounts.Normalize(account);
            matches = current.Where(item => DecoyAccounts.Normalize(item.Account) == wanted).ToList();
        }
        else
        {
            matches = new List<UserSession>();
        }

        // Both zero and several matches return no session, so the caller acts on nothing. The
        // reason tells the two cases apart.
        return matches.Count switch
        {
            0 => (null, ("no_session", "no signed-in session matches the trigger")),
            1 => (matches[0], null),
            _ => (null, ("ambiguous", matches.Count.ToString(CultureInfo.InvariantCulture) + " sessions match the trigger; none is acted on and the server is alerted"))
        };
    }

    private SessionLockDecision Done(DateTimeOffset now, string action, string code, string reason, SessionLockTrigger? trigger, UserSession session, bool acted, string? by = null)
    {
        lastCode = code;
        if (acted)
        {
            actions++;
            state.Acted[session.Id.ToString(CultureInfo.InvariantCulture)] = now;
            // Entries older than one day are pruned each time a session is acted on, which keeps
            // the state file from growing without bound.
            foreach (var stale in state.Acted.Where(pair => now - pair.Value > ActedWindow).Select(pair => pair.Key).ToList())
            {
                state.Acted.Remove(stale);
            }

            Save();
        }

        Write(now, "session_" + action, code, reason, trigger, session, by);
        Send(new SessionLockEvent(now, action, code, reason, trigger, session, by));
        return new SessionLockDecision(acted, code, reason) { SessionId = session.Id };
    }

    private SessionLockDecision Refuse(DateTimeOffset now, string code, string reason, SessionLockTrigger? trigger, UserSession? session, bool record = true)
    {
        lastCode = code;
        // With record false, the refusal still sets lastCode but is neither counted, audited nor
        // reported.
        if (record)
        {
            refusals++;
            Write(now, "session_refused", code, reason, trigger, session, null);
            Send(new SessionLockEvent(now, "refused", code, reason, trigger, session, null));
        }

        return new SessionLockDecision(false, code, reason) { SessionId = session?.Id };
    }

    private void Write(DateTimeOffset now, string action, string code, string reason, SessionLockTrigger? trigger, UserSession? session, string? by)
    {
        audit.Write(now, action, new Dictionary<string, object?>
        {
            ["code"] = code,
            ["reason"] = Printable(reason, 300),
            ["trigger"] = trigger?.Category,
            ["event_id"] = trigger?.EventId,
            ["source"] = trigger?.Source,
            ["session"] = session?.Id,
            ["account"] = session is null ? null : Printable(session.Account, 104),
            ["kind"] = session is null ? null : session.Console ? "console" : "remote",
            ["client_address"] = session?.ClientAddress,
            ["by"] = by is null ? null : Printable(by, 104)
        });
    }

    /// <summary>
    /// Reports the event. The durable line is already written when this fails.
    /// </summary>
    private void Send(SessionLockEvent entry)
    {
        bool sent;
        try
        {
            // A report that returns false and one that throws one of these exceptions both count
            // as a report failure. Any other exception propagates.
            sent = reporter.Report(entry);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            sent = false;
        }

        if (!sent)
        {
            reportFailures++;
        }
    }

    private static bool IsFailure(Exception exception, CancellationToken token)
    {
        // A cancellation counts as a failure only when it was not requested through this call's
        // token. A requested cancellation propagates to the caller instead of being turned into a
        // refusal.
        return exception is OperationCanceledException ? !token.IsCancellationRequested
            : exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException or UnauthorizedAccessException or NotSupportedException or BlockExecutorException;
    }

    private static string Stamp(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    private static string Printable(string? text, int limit)
    {
        // Control characters, including newlines, become spaces so one value cannot break an audit
        // line or a reported message. Text is then trimmed and cut to limit characters, for
        // example a 250-character message with limit 200 keeps its first 200.
        var flat = new string((text ?? string.Empty).Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        return flat.Length <= limit ? flat : flat[..limit];
    }

    private void Save()
    {
        try
        {
            // Writing to a side file and then moving it over the state file means a failed write
            // leaves the previous state whole rather than half a file. A failure is swallowed, so
            // the in-memory state stays current while the disk copy may lag.
            File.WriteAllBytes(statePath + ".tmp", JsonSerializer.SerializeToUtf8Bytes(state, StateJson));
            File.Move(statePath + ".tmp", statePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static StoredState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<StoredState>(File.ReadAllBytes(path), StateJson) ?? new StoredState()
                : new StoredState();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A garbled file must not reset the cooldown to nothing; starting one fresh is the safe side.
            return new StoredState { LastUnlockUtc = DateTimeOffset.UtcNow };
        }
    }
}

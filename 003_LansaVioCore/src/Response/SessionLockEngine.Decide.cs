using System.Globalization;
using LansaVio.Core.Deception;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

public sealed partial class SessionLockEngine
{
    /// <summary>How long a session acted on stays acted on: as long as it is remembered.</summary>
    private static readonly TimeSpan ActedWindow = TimeSpan.FromDays(1);

    /// <summary>
    /// The decision itself. Every check that can refuse runs before anything is done, in this
    /// order: the policy is on, the detection is a trigger, no STOP file, the policy is fresh
    /// (confirmed with the server when it is older than <see cref="MaxAge"/>), no stand-down, no
    /// cooldown after the owner's last unlock, the sessions can be read and exactly one matches,
    /// its account is not a never-lock one and it was not acted on already. Then a console is
    /// locked behind the banner, or a remote session is signed off and its address blocked.
    /// </summary>
    private async Task<SessionLockDecision> DecideAsync(Detection detection, DateTimeOffset now, CancellationToken token)
    {
        var trigger = SessionLockTrigger.From(detection);
        // Off is the normal state of most sensors, so it is neither counted nor reported.
        if (!policy.Enabled)
        {
            return Refuse(now, SessionLockCodes.Disabled, "session lock is off (the server has not turned it on)", trigger, null, record: false);
        }

        if (trigger is null)
        {
            return Refuse(now, SessionLockCodes.WeakSignal, "a " + Printable(detection.Category, 96) + " detection is not a decoy trigger naming a source, account or process", null, null);
        }

        if (response.StopPresent)
        {
            return Refuse(now, SessionLockCodes.StopFile, "the STOP file is present (" + response.StopFile + "): nothing is locked", trigger, null);
        }

        // A policy is only acted on while it is fresh. An older one is confirmed with the server
        // first, and when the server cannot be asked or does not answer in time nothing is
        // locked: the server may have turned the lock off or told the sensor to stand down.
        if (now - policy.ConfirmedUtc > MaxAge)
        {
            SessionLockPolicy? confirmed = null;
            if (confirm is not null)
            {
                try
                {
                    confirmed = await confirm(token).ConfigureAwait(false);
                }
                catch (Exception exception) when (IsFailure(exception, token))
                {
                    confirmed = null;
                }
            }

            if (confirmed is null)
            {
                var last = policy.ConfirmedUtc == DateTimeOffset.MinValue ? "never" : "last at " + Stamp(policy.ConfirmedUtc);
                return Refuse(now, SessionLockCodes.ServerUnreachable, "the session-lock policy was confirmed " + last + " and the server could not confirm it now, so nothing is locked", trigger, null);
            }

            policy = confirmed;
            if (!policy.Enabled)
            {
                return Refuse(now, SessionLockCodes.Disabled, "the server has turned session lock off", trigger, null, record: false);
            }
        }

        if (policy.StandDown)
        {
            return Refuse(now, SessionLockCodes.StandDown, "the server told this sensor to stand down: nothing is locked or signed off", trigger, null);
        }

        // Once the owner has unlocked a console LansaVio locked, a person is dealing with it:
        // nothing is acted on automatically until the cooldown ends.
        if (state.LastUnlockUtc is { } unlocked && now - unlocked < SessionLockPolicy.Cooldown)
        {
            return Refuse(now, SessionLockCodes.Cooldown, "a locked console was unlocked at " + Stamp(unlocked) + "; no automatic lock until " + Stamp(unlocked + SessionLockPolicy.Cooldown), trigger, null);
        }

        IReadOnlyList<UserSession> current;
        try
        {
            current = sessions.Sessions();
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            return Refuse(now, SessionLockCodes.SessionsUnreadable, "the signed-in sessions could not be read: " + Printable(exception.GetType().Name + ": " + exception.Message, 200), trigger, null);
        }

        var (session, unresolved) = Resolve(trigger, current);
        if (session is null)
        {
            var (code, reason) = unresolved ?? (SessionLockCodes.NoSession, "no signed-in session matches the trigger");
            return Refuse(now, code, reason, trigger, null);
        }

        if (policy.NeverLock.Contains(DecoyAccounts.Normalize(session.Account)))
        {
            return Refuse(now, SessionLockCodes.NeverLock, "the account " + Printable(session.Account, 104) + " is never locked or signed off (the server's never-lock list); the server is alerted", trigger, session);
        }

        if (state.Acted.TryGetValue(session.Id.ToString(CultureInfo.InvariantCulture), out var acted) && now - acted < ActedWindow)
        {
            return Refuse(now, SessionLockCodes.AlreadyActed, "session " + session.Id.ToString(CultureInfo.InvariantCulture) + " was already acted on at " + Stamp(acted), trigger, session);
        }

        return session.Console
            ? await ConsoleAsync(trigger, session, now, token).ConfigureAwait(false)
            : await RemoteAsync(trigger, session, current, now, token).ConfigureAwait(false);
    }
}

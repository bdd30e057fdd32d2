using System.Net;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// The narrow policy of the firewall helper. Every agent it will obey is refused
/// <i>here</i>, against the on-disk configuration the helper re-reads — real address only, never
/// hostname, port, or subject. Pure functions, so the actuator is testable with no socket and
/// none of these refusals can be reached by a caller that asked politely enough.
/// </summary>
public static class FirewallHelperPolicy
{
    /// <summary>
    /// Why a <b>sign-off</b> of <paramref name="sessionId"/> is refused, or <c>null</c> when it is
    /// allowed. Signing off ends the user's session and loses their work, so the bar is higher than
    /// for an address block: the root config must allow blocking, the session must be the one the
    /// client behind <paramref name="address"/> holds, and that must be unambiguous.
    /// </summary>
    public static string? SignOffRefusal(ResponseSettings? settings, bool stopPresent, int sessionId,
        IPAddress address, IReadOnlyList<UserSession> sessions, IReadOnlyCollection<string> local)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(sessions);

        // A session id that is not in the list is refused, not guessed at; with duplicate ids only
        // the first one counts.
        var target = sessions.FirstOrDefault(item => item.Id == sessionId);
        if (target == null)
        {
            return $"session {sessionId} is not signed in";
        }
        // The console session is refused before any address check, so no address match can ever
        // reach it.
        if (target.Console)
        {
            return "the console session is never signed off";
        }
        // The rule the helper re-derives rather than trusts: the address must be the one the
        // session's client actually connects from, so an agent that obeys the helper's own answer
        // still needs that proof before a whole user session is taken.
        var literal = address.ToString();
        // Both sides are compared in canonical text form, so a mapped or differently written form
        // of the same address still matches; a client address that does not parse gives null and
        // is refused.
        if (ResponseAddress.Canonical(target.ClientAddress, out _)?.ToString() != literal)
        {
            return $"session {sessionId} does not connect from {literal}";
        }
        // Two sessions over one address is ambiguous about whose session is the intruder's.
        if (sessions.Any(item => item.Id != sessionId
            && ResponseAddress.Canonical(item.ClientAddress, out _)?.ToString() == literal))
        {
            // Any second session with the same canonical address refuses, even when the id in
            // question is a real match.
            return $"another session also connects from {literal}";
        }
        // Only the standing has to hold: the count of address blocks is the one thing a sign-off is
        // not subject to.
        return Refusal(settings, stopPresent, address, local, 0);
    }

    /// <summary>
    /// Why blocking <paramref name="address"/> is refused, or <c>null</c> when it is allowed. The
    /// order is the agent's own guard order — switch, then STOP, then the configuration's statement
    /// of what must never be contained — and it is re-derived here against the helper's own reading
    /// of the configuration: a missing or unreadable configuration is "blocking is off".
    /// </summary>
    /// <param name="applied">How many blocks the helper already holds, for the per-machine ceiling.</param>
    /// <param name="local">The machine's own current addresses.</param>
    public static string? Refusal(ResponseSettings? settings, bool stopPresent, IPAddress address,
        IReadOnlyCollection<string> local, int applied)
    {
        // Only address and local are checked here; settings may be null, and that case is handled
        // as a refusal below.
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(local);

        // The root-owned configuration is the switch and the ceiling. It is missing until setup
        // enables blocking, and an unreadable one is caught upstream with a refusal of its own;
        // here it could only mean the configuration was removed after an agent connected.
        if (settings is null)
        {
            // A null settings means blocking is off, so a missing configuration never allows a
            // block.
            return "the configuration has no response section, or it cannot be read: blocking is off";
        }
        // The order here is fixed: switch, dry run, STOP, then address checks. The first refusal
        // found is the one reported.
        if (!settings.Enabled)
        {
            return "blocking is turned off in the configuration (response.enabled is false)";
        }
        if (settings.DryRun)
        {
            return "blocking is a dry run in the configuration (response.dry_run): nothing is blocked";
        }
        if (stopPresent)
        {
            return "the STOP file is present: nothing new is blocked";
        }
        // Multicast, broadcast and similar addresses are refused before any network lookup.
        if (!ResponseAddress.IsUnicast(address))
        {
            return $"{address} is not a unicast address";
        }

        // The never refusal — and it is the agent's own check, re-derived rather than trusted: an
        // agent changed to skip it still cannot get a protected host or management address blocked
        // from this boundary.
        var literal = address.ToString();
        // The label names which protected range matched, so the operator can read why.
        foreach (var protectedNetwork in settings.ProtectedNetworks())
        {
            if (protectedNetwork.Network.Contains(address))
            {
                return $"{literal} is never blocked: {protectedNetwork.Label}";
            }
        }
        if (settings.ManagementAddresses.Any(network => network.Contains(address)))
        {
            return $"{literal} is a management address";
        }
        // Blocking one of your own addresses loses access to it, from everywhere. This is not
        // containment; the remote intruder is what is wanted here.
        if (local.Contains(literal))
        {
            return $"{literal} is an address of this machine";
        }
        // The ceiling counts the helper's own list, so there is one figure: the helper's ability to
        // block is more limited than the agent's, never more, and the agent's own cap is still the
        // cap the operator reads about.
        if (applied >= settings.MaxActive)
        {
            return $"the most blocks at once (response.max_active, {settings.MaxActive}) are in force";
        }
        return null;
    }
}

using System.Text.Json;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// The sessions answer of the firewall helper: the local sessions it can see, and
/// which of them is on the far end of its own guard connection. This is <b>reading</b>, not
/// actuating, so nothing here is gated behind the helper's switch, its STOP file, or changing the
/// firewall — it is still socket-mediated so the agent never reads <c>logind</c>'s state itself.
/// </summary>
public static class FirewallHelperSessions
{
    /// <summary>The helper's own limit on how many sessions it answers with. What it buys is
    /// that an answer is always small enough to fit
    /// <see cref="FirewallHelperReply.MaxBytes"/>.</summary>
    public const int MaxSessions = 12;

    /// <summary>The detail form of a sessions answer: the sessions, and which one — if either — the
    /// helper's own connection came from.</summary>
    public static string ToDetail(IReadOnlyList<UserSession> sessions, int? pidSession)
    {
        // Only the first MaxSessions are sent, and the account is cut to 120 chars, so the answer
        // stays within FirewallHelperReply.MaxBytes.
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sessions"] = sessions.Take(MaxSessions).Select(session => new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = session.Id,
                ["account"] = session.Account.Length <= 120 ? session.Account : session.Account[..120],
                ["console"] = session.Console,
                ["address"] = session.ClientAddress,
                ["idle_ms"] = (long)session.Idle.TotalMilliseconds,
                ["locked"] = session.Locked,
            }).ToList(),
            ["pid_session"] = pidSession,
        };
        // Ordinal sorted keys keep the output order fixed; pid_session is written as JSON null
        // when it is absent.
        return JsonSerializer.Serialize(fields);
    }

    /// <summary>
    /// The inverse of <see cref="ToDetail"/>, used where the helper's answer is parsed back (the
    /// client). Meant to fail closed with a <see cref="FormatException"/> rather than read any other
    /// shape of answer as an empty list.
    /// </summary>
    public static (IReadOnlyList<UserSession> Sessions, int? PidSession) Parse(string detail)
    {
        try
        {
            using var document = JsonDocument.Parse(detail);
            var root = document.RootElement;
            var sessions = new List<UserSession>();
            // The same MaxSessions cap applies on reading, so an oversized answer still yields at
            // most 12 sessions.
            foreach (var item in root.GetProperty("sessions").EnumerateArray().Take(MaxSessions))
            {
                // A session shapes what the console shows (and, for a remote one, whether a sign-off
                // of it is even offered), so its address is read through the same
                // ResponseAddress form by which the helper re-derives "the session the client is behind".
                var address = item.GetProperty("address").ValueKind == JsonValueKind.String
                    ? item.GetProperty("address").GetString()
                    : null;
                sessions.Add(new UserSession(
                    item.GetProperty("id").GetInt32(),
                    item.GetProperty("account").GetString() ?? "",
                    item.GetProperty("console").GetBoolean(),
                    address is not null && ResponseAddress.Canonical(address, out _) is { } canonical ? canonical.ToString() : null,
                    TimeSpan.FromMilliseconds(Math.Max(0, item.GetProperty("idle_ms").GetInt64())),
                    item.GetProperty("locked").GetBoolean()));
            }
            var pidSession = root.GetProperty("pid_session");
            // Any value but a number, such as null, reads as no pid session.
            return (sessions, pidSession.ValueKind == JsonValueKind.Number ? pidSession.GetInt32() : null);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Every expected parse failure becomes one FormatException, so a caller never takes a
            // malformed answer as an empty list; other exception types are not caught here.
            throw new FormatException("the firewall helper's sessions answer is not one it would give");
        }
    }
}

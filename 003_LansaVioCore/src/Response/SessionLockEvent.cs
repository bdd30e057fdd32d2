using System.Text.Json.Serialization;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// The audit record for one session-lock action (or one withheld attempt),
/// surfaced as a <see cref="Detection"/>.
/// </summary>
public sealed record SessionLockEvent(
    DateTimeOffset At,
    string Action,   // signed_off | locked | alert | refused
    string Code,
    string Reason,
    SessionLockTrigger? Trigger,
    UserSession? Session,
    string? By = null)
{
    public const string Category = "response.session_lock";

    public Detection ToDetection()
    {
        // Keys stay present with null values when there is no trigger or session, so a refused
        // attempt still yields the same evidence shape.
        var evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["action"] = Action,
            ["code"] = Code,
            ["trigger"] = Trigger?.Category,
            ["trigger_event_id"] = Trigger?.EventId,
            ["session"] = Session?.Id,
            ["account"] = Session?.Account,
            ["kind"] = Session is null ? null : (Session.Console ? "console" : "remote"),
            ["client_address"] = Session?.ClientAddress,
            ["by"] = By,
        };

        // All four documented actions map to High; Medium is reached only by an action string
        // outside that list.
        var severity = Action is "signed_off" or "locked" or "alert" or "refused"
            ? Severity.High
            : Severity.Medium;

        var summary = $"Session lock: {Reason}";
        // Caps the summary at 1000 characters, prefix included; a longer reason is cut off without
        // any marker.
        if (summary.Length > 1000)
        {
            summary = summary[..1000];
        }

        return new Detection(
            Category,
            severity,
            summary,
            null,
            evidence,
            Detection.FormatTimestamp(At),
            null,
            false,
            true);
    }
}

/// <summary>The resolver's verdict for one trigger: whether it acted, with
/// a code and reason, plus the targeted session id and any richer response
/// decision backing it.</summary>
public sealed record SessionLockDecision(bool Acted, string Code, string Reason)
{
    /// The single target session id, if any.
    public int? SessionId { get; init; }

    /// The richer response decision backing this verdict, if any.
    public ResponseDecision? Block { get; init; }
}

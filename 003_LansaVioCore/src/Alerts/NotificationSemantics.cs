using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Core.Alerts;

/// The provider-independent meaning of a notification category. Every
/// operator client (email, SMS, chat) receives exactly these distinctions:
/// nothing is delivered at one urgency by one client and a different urgency
/// by another.
public enum NotificationDisposition
{
    Urgent,
    Routine,
    Review,
}

/// <summary>
/// Maps notification categories to urgency and titles, and derives the notice for a response
/// decision.
/// </summary>
public static class NotificationSemantics
{
    /// The urgency contract. A response or platform fault changes whether a
    /// device is protected, so waiting for a digest can mean waiting too long.
    public static NotificationDisposition Disposition(string category) => category switch
    {
        "response.failed" or "response.capacity_denied"
            or "response.pending" => NotificationDisposition.Urgent,
        "sensor.isolation_not_enforced" => NotificationDisposition.Urgent,
        "host.restart_window_soon" or "host.restart_window_open" or "host.restart_pending"
            => NotificationDisposition.Urgent,
        "response.blocked" => NotificationDisposition.Routine,
        _ => NotificationDisposition.Review,
    };

    /// Consistent, specific subject/title lines so a human can tell which
    /// failure happened without opening the body.
    public static string Title(string category, string summary) => category switch
    {
        "host.restart_pending" => "Restart required",
        "host.restart_window_soon" => "Restart window approaching",
        "host.restart_window_open" => "Restart window open",
        "response.failed" => "Network protection failed",
        "response.capacity_denied" => "Network protection capacity reached",
        "response.blocked" => "Temporary network protection applied",
        "sensor.isolation_not_enforced" => "Application isolation not enforced",
        _ => summary,
    };

    /// The single source of truth for response-state notifications. The local
    /// detection log and every notification channel consume this one value,
    /// so they cannot drift. Returns null where no notice is warranted.
    public static Detection? FromResponse(ResponseDecision decision, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // An executed response is "we blocked it"; an executor failure or a
        // capacity refusal is "we tried and failed". Every other
        // non-executing decision is deliberately not a notification: each
        // repeat of it is the same condition, so a periodic scan would mail
        // once per scan forever.
        var category = decision.Executed
            ? "response.blocked"
            : decision.Code switch
            {
                "executor_failed" => "response.failed",
                "max_active" => "response.capacity_denied",
                _ => null,
            };
        // Only executed responses, executor failures and capacity refusals produce a notice. Every
        // other code yields null.
        if (category is null) return null;

        return new Detection(
            category: category,
            severity: decision.Executed ? Severity.Medium : Severity.High,
            summary: (decision.Executed ? "Temporary network protection applied: " : "Network response was not confirmed: ") + decision.Reason,
            source: decision.Address,
            evidence: new Dictionary<string, object?>
            {
                ["response_outcome"] = decision.Executed ? "applied" : decision.Code,
                ["response_expires_at"] = decision.Expires?.ToString("o"),
            },
            observedAt: Detection.FormatTimestamp(now));
    }
}

using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// Which deception <em>artifact category</em> justifies forcing a session
/// off: a decoy account used, a decoy file touched or changed, a decoy
/// logon credential replayed, or the service's own correlated follow-up
/// detection (<c>response.correlated_intrusion</c>), so corroboration can
/// chain into a kill.
/// </summary>
public sealed record SessionLockTrigger(
    string Category,
    string Summary,
    string EventId,
    string? Source,
    string? Account,
    long ProcessId)
{
    /// <summary>
    /// Named separately because it is also a member of Categories; other code can then refer to the
    /// decoy credential category without repeating the literal.
    /// </summary>
    public const string DecoyCredentialCategory = "deception.decoy_credential";

    /// <summary>The detection categories that may lock a session, including
    /// the orchestrator's correlated follow-up event.</summary>
    public static IReadOnlySet<string> Categories { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "deception.decoy_account",
            "deception.decoy_file",
            "deception.decoy_file_changed",
            DecoyCredentialCategory,
            "response.correlated_intrusion",
        };

    /// <summary>Extracts the bounded, structured fields from a detection
    /// <em>the caller has already decided justifies forcing a session
    /// off</em>. Returns null for any category that isn't in
    /// <see cref="Categories"/>, and for a detection that names no source,
    /// account or process.</summary>
    public static SessionLockTrigger? From(Detection detection)
    {
        ArgumentNullException.ThrowIfNull(detection);

        // The category check is ordinal and case-sensitive, so a category differing only in case
        // yields null.
        if (!Categories.Contains(detection.Category))
        {
            return null;
        }

        // A "user" value that is not a string, or is missing, counts as no account.
        string? account = detection.Evidence.TryGetValue("user", out var user)
            ? user as string
            : null;

        // Only long or int values are accepted; anything else, including a numeric string, becomes
        // 0, which the check below treats as no process.
        var processId = detection.Evidence.TryGetValue("process_id", out var pid)
            ? pid switch { long l => l, int i => i, _ => 0L }
            : 0L;

        // A detection with none of source / account / pid has nothing to
        // tie a session to, so it locks nobody.
        if (detection.Source is null && string.IsNullOrWhiteSpace(account) && processId <= 0)
        {
            // A whitespace-only account or a pid of 0 or less counts as absent, so a detection
            // whose only field is one of those also returns null.
            return null;
        }

        // A blank account is normalised to null so consumers see one form for "no account".
        return new SessionLockTrigger(
            detection.Category,
            detection.Summary,
            detection.EventId,
            detection.Source,
            string.IsNullOrWhiteSpace(account) ? null : account,
            processId);
    }
}

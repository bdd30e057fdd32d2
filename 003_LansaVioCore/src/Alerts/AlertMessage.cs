using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>
/// The front-end-neutral content of an alert: everything a channel needs to deliver it,
/// and nothing about how.
/// </summary>
/// <param name="Kind">What happened, for filtering and grouping. One of the
/// <see cref="AlertKinds"/> values.</param>
/// <param name="Severity">The severity of the alert itself.</param>
/// <param name="Title">Subject line / largest text.</param>
/// <param name="Body">The full message.</param>
/// <param name="Host">The host the alert is about.</param>
/// <param name="At">When it happened, UTC.</param>
/// <param name="Key">The dedup key, preserved per event across a combined alert.</param>
public sealed record AlertMessage(string Kind, Severity Severity, string Title, string Body, string Host,
    DateTimeOffset At, string Key)
{
    /// <summary>The member alerts of a combined alert, in order; empty for an ordinary one.</summary>
    public IReadOnlyList<AlertMessage> Parts { get; init; } = Array.Empty<AlertMessage>();

    /// <summary>True when this alert stands for several.</summary>
    public bool IsCombined => Parts.Count > 0;

    /// <summary>The transport route this message takes, for a finding — see
    /// <see cref="NotificationSemantics"/>.</summary>
    public NotificationDisposition Disposition { get; init; }

    /// <summary>The finding's category, when this message is one. Empty for every other kind.</summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Builds the alert for a finding, in the shape both channels send.
    /// </summary>
    /// <param name="detection">The finding.</param>
    /// <param name="host">The host the alert is about. Required.</param>
    /// <param name="kind">The route it is on: the agent's alert kind for a finding.
    /// Required rather than defaulted.</param>
    public static AlertMessage FromDetection(Detection detection, string host, string kind)
    {
        ArgumentNullException.ThrowIfNull(detection);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        // An empty one-line summary falls back to the category, so the title is never just the
        // host.
        var summary = AlertText.OneLine(detection.Summary);
        var name = NotificationSemantics.Title(detection.Category, summary.Length > 0 ? summary : detection.Category);
        // The title is capped at 200 characters after the host prefix is added.
        var title = AlertText.Clip(host.Trim() + ": " + name, AlertText.TitleLimit);

        var body = new System.Text.StringBuilder();
        body.Append(detection.Summary.Trim());
        body.Append("\n\nFinding: ").Append(detection.Category);
        if (detection.Source is not null)
        {
            body.Append("\nSource address: ").Append(detection.Source);
        }
        body.Append("\nEvent id: ").Append(detection.EventId);

        // A time without an offset is read as UTC; an unparsable or missing one becomes the
        // current time.
        var at = DateTimeOffset.TryParse(detection.ObservedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.ToUniversalTime() : DateTimeOffset.UtcNow;

        // The key depends only on the event id, so the same finding always dedupes to the same
        // key.
        return new AlertMessage(kind.Trim(), detection.Severity, title, body.ToString(), host.Trim(), at,
            Key: "finding:" + detection.EventId)
        {
            Disposition = NotificationSemantics.Disposition(detection.Category),
            Category = detection.Category,
        };
    }

    /// <summary>
    /// Combines several alerts into one, for a delivery cycle whose rate limit was left
    /// with a backlog. The parts are preserved in order, with their keys.
    /// </summary>
    public static AlertMessage Combine(IReadOnlyList<AlertMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0)
        {
            throw new ArgumentException("there is nothing to combine", nameof(messages));
        }
        // A single alert is returned as is, keeping its own key instead of a combined one.
        if (messages.Count == 1)
        {
            return messages[0];
        }

        // Nested combined alerts are flattened, so parts are always ordinary alerts and the key
        // covers each event once.
        var parts = messages.SelectMany(message => message.IsCombined ? message.Parts : new[] { message }).ToArray();
        var severity = parts.Max(message => message.Severity);
        // Cap notices are left out of the host list and the count; for example, five findings and
        // one notice give "5 alerts".
        var hosts = parts.Where(message => message.Kind != AlertKinds.CapNotice && message.Host.Length > 0)
            .Select(message => message.Host).Distinct(StringComparer.Ordinal).ToList();
        // At most three hosts are named; seven distinct hosts read "a, b, c and 4 more".
        var hostList = hosts.Count > 3
            ? string.Join(", ", hosts.Take(3)) + string.Create(CultureInfo.InvariantCulture, $" and {hosts.Count - 3} more")
            : string.Join(", ", hosts);
        var findings = parts.Count(message => message.Kind != AlertKinds.CapNotice);
        var title = string.Create(CultureInfo.InvariantCulture,
            $"{findings} alert{(findings == 1 ? "" : "s")} (highest severity: {SeverityNames.ToWire(severity)})");

        // Derived from the parts, not random: a combined alert that is delivered twice
        // dedupes to itself.
        var keyDigest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts.Select(message => message.Key))));
        // The first 32 hex characters keep 128 bits of the digest; a different order of the same
        // parts gives a different key.
        var key = "combined:" + Convert.ToHexStringLower(keyDigest)[..32];

        // The combined alert takes the highest severity and the latest time of its parts.
        return new AlertMessage(AlertKinds.Combined, severity, title,
            AlertText.CombinedBody(parts, zone: null), hostList,
            parts.Max(message => message.At), key) { Parts = parts };
    }
}

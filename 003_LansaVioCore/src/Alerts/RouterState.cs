using System.Text.Json.Serialization;

using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>The router's durable memory: one JSON document holding the pending queue
/// plus per-channel pacing. This type is only the schema.</summary>
internal sealed class RouterState
{
    /// <summary>
    /// The schema word is written into every saved document; a reader can tell this layout apart
    /// from any other by it.
    /// </summary>
    public string Schema { get; set; } = "lansavio.alerts-state.v1";
    public long Sequence { get; set; }
    public List<PendingAlert> Pending { get; set; } = new();
    /// <summary>
    /// Ordinal comparison keeps channel names case-sensitive, so two names differing only in case
    /// get separate pacing records.
    /// </summary>
    public Dictionary<string, ChannelRecord> Channels { get; set; } =
        new(StringComparer.Ordinal);
}

internal sealed class PendingAlert
{
    public string Channel { get; set; } = "";
    public long Sequence { get; set; }
    /// <summary>
    /// Null when the alert is not part of a digest.
    /// </summary>
    public long? DigestSlot { get; set; }
    public StoredMessage Message { get; set; } = new();
    public DateTimeOffset? FirstDue { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttempt { get; set; }
    public string? LastError { get; set; }
}

internal sealed class ChannelRecord
{
    /// <summary>Delivery times in the rate window.</summary>
    public List<DateTimeOffset> Sent { get; set; } = new();
    /// <summary>dedup key -> expiry.</summary>
    public Dictionary<string, DateTimeOffset> Keys { get; set; } =
        new(StringComparer.Ordinal);
    public long? DigestSlot { get; set; }
    public DateTimeOffset? LastSent { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorAt { get; set; }
    public int DroppedByCap { get; set; }
    public long GivenUp { get; set; }
    public long Failed { get; set; }
    public long Delivered { get; set; }
}

internal sealed class StoredMessage
{
    public string Category { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>SeverityNames wire word.</summary>
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Host { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string Key { get; set; } = "";
    public NotificationDisposition Disposition { get; set; }

    /// <summary>
    /// Severity is stored as its wire word rather than the enum value, so Valid and ToMessage both
    /// depend on SeverityNames.Parse accepting what ToWire produced.
    /// </summary>
    public static StoredMessage From(AlertMessage message) => new()
    {
        Category = message.Category,
        Kind = message.Kind,
        Severity = SeverityNames.ToWire(message.Severity),
        Title = message.Title,
        Body = message.Body,
        Host = message.Host,
        At = message.At,
        Key = message.Key,
        Disposition = message.Disposition
    };

    /// <remarks>A record must survive a round trip before it is trusted. Without
    /// this, one bad record passes deserialization -- a null field never gets its
    /// initializer back, and an unrecognized severity word would <b>throw</b> from
    /// <see cref="ToMessage"/>.</remarks>
    public bool Valid()
    {
        try
        {
            // Parse is called only for its throw: an unknown severity word raises
            // ArgumentException, caught below, so ToMessage can parse again without failing.
            SeverityNames.Parse(Severity);
            // A null field means the JSON carried an explicit null, which overrides the property
            // initializer; Category is not checked, so a null Category passes through to the live
            // alert.
            return Kind is not null && Title is not null && Body is not null
                   && Host is not null && Key is { Length: > 0 };
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public AlertMessage ToMessage() => new(Kind, SeverityNames.Parse(Severity),
        Title, Body, Host, At, Key) { Disposition = Disposition, Category = Category };
}

namespace LansaVio.Core.Deception;

using Model;

/// <summary>
/// The decoy share: the decoy folder also being served as a network share (see
/// <see cref="DecoySettings.Share"/>). Nothing legitimate uses it, so any network open raises an
/// alert that names the share and where the open came from.
/// </summary>
public sealed class DecoyShare {
    /// <summary>The category of a decoy share alert.</summary>
    public const string Category = "deception.decoy_share";

    /// <summary>How long a scope is left alone after its alert (one alert per scope each half hour).</summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Creates the share alerts under the decoy share's name.
    /// </summary>
    /// <exception cref="ArgumentException">the name is empty</exception>
    public DecoyShare(string name) {
        ArgumentException.ThrowIfNullOrEmpty(name);
        this.Name = name;
    }

    /// <summary>The share name.</summary>
    public string Name { get; }

    /// <summary>How many opens have been recorded (never reset).</summary>
    public long Visits { get; private set; }

    // The scopes already reported, each with the time of its alert.
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Records one network open of the share and returns the alert for it, <c>null</c> when the
    /// same scope was already reported within the last <see cref="RepeatAfter"/>.
    /// </summary>
    public Detection? Observe(DateTimeOffset at, string? address, string user) {
        // Every open is counted, including ones whose alert is held back.
        this.Visits++;
        string scope = address ?? "unknown";
        // The at >= before test means a time earlier than the stored one, such as after a clock
        // change, does not suppress the alert.
        if (this.reported.TryGetValue(scope, out var before) && at - before < RepeatAfter && at >= before)
            return null;
        // Clearing the whole map caps its size; afterwards every scope may alert once more before
        // the half hour is up.
        if (this.reported.Count > 4096)
            this.reported.Clear();
        this.reported[scope] = at;
        var facts = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["share"] = this.Name,
            ["scope"] = DecoyAccounts.Scope(address),
        };
        // The account is cut to 80 characters in the facts, but the message sentence carries it in
        // full.
        if (user.Length > 0)
            facts["account"] = user.Length <= 80 ? user : user[..80];
        string from = address ?? "an unknown address";
        return new Detection(Category, Severity.High,
            $"The decoy share \\\\{Environment.MachineName}\\{this.Name} was opened from {from}" +
            (user.Length > 0 ? $" as {user}" : "") + ". Nothing legitimate uses it: that device or account is " +
            $"looking through this machine's files.",
            address, facts, Detection.FormatTimestamp(at), null, address is not null, false);
    }
}

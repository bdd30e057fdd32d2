using LansaVio.Core.Licensing;

namespace LansaVio.Agent;

/// <summary>
/// Decides when a licence change should reload the daemon: when the set of
/// sensor-local features the licence allows changes, at most once per
/// <see cref="MinimumGap"/>.
/// </summary>
public sealed class LicenseReloads
{
    /// <summary>
    /// The shortest time between two reloads.
    /// </summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromMinutes(10);

    private readonly object gate = new();
    private DateTimeOffset? lastReload;
    private string? running;
    private long reloads;

    /// <summary>
    /// The sensor-local features a licence decision currently allows.
    /// </summary>
    /// <remarks>
    /// "development" when the licence is not enforced, and "none" when it
    /// allows none of the features.
    /// </remarks>
    public static string Allowed(LicenseGate license)
    {
        ArgumentNullException.ThrowIfNull(license);
        // An unenforced licence reports one fixed value, so a move between enforced and unenforced
        // counts as a change.
        if (!license.Enforced)
            return "development";
        var names = new List<string>();
        foreach (var feature in SensorFeatures)
            if (license.Allows(feature))
                names.Add(feature);
        // Names join in SensorFeatures order, so the same allowed set always gives the same string
        // for the ordinal comparison in Due.
        return names.Count == 0 ? "none" : string.Join(",", names);
    }

    public long Reloads
    {
        get { lock (gate) return reloads; }
    }

    /// <summary>Records what the daemon started with, so later changes are seen as changes.</summary>
    public void Started(LicenseGate license)
    {
        var now = Allowed(license);
        lock (gate)
            running = now;
    }

    /// <summary>
    /// Whether the daemon should reload, and if so what changed.
    /// </summary>
    /// <remarks>
    /// False before <see cref="Started"/>, when the allowed set is unchanged,
    /// or within <see cref="MinimumGap"/> after the last reload.
    /// </remarks>
    public bool Due(LicenseGate license, DateTimeOffset now, out string change)
    {
        var current = Allowed(license);
        lock (gate)
        {
            // change is filled in even when the answer is false, with "unknown" before Started.
            change = (running ?? "unknown") + " -> " + current;
            var first = running is null;
            var same = running is not null
                && string.Equals(running, current, StringComparison.Ordinal);
            // A lastReload after now, as when the clock stepped back, is not treated as too soon,
            // so a reload is not blocked for an unbounded time.
            var tooSoon = lastReload is { } done
                && now - done < MinimumGap
                && now >= done;
            if (first || same || tooSoon)
                return false;
            // lastReload and the count only move when a reload is granted, so refused checks never
            // extend the gap.
            lastReload = now;
            reloads++;
            return true;
        }
    }

    /// <summary>
    /// The sensor-local features in the form listener and
    /// monitor code asks the decisions about.
    /// </summary>
    private static readonly string[] SensorFeatures =
    [
        "response",
        "alerts.sms",
        "alerts.webhook",
    ];
}

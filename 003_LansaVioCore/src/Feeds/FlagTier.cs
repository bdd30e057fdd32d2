using System.Net;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Feeds;

/// <summary>
/// The second, deliberately quieter meaning of the intelligence feed.
/// The tier ships as a reserved category + rule: the category admits only the
/// <c>block</c> and <c>flag</c> actions, and the lists are named in the
/// <c>reputation.*</c> namespace. The lists are indicators, not facts.
/// </summary>
public static class FlagTier
{
    /// <summary>
    /// Whether a category is the flag category or one of its subcategories.
    /// </summary>
    public static bool IsFlagCategory(string category) =>
        category is not null && (category == Category || category.StartsWith(Category + ".", StringComparison.Ordinal));

    public const string Category = "reputation.flagged";
    public const string Rule = "flagged_destination";

    /// <summary>One canonical spelling of an address, so the same address written
    /// differently compares equal; <see langword="null"/> when the text is not an address.</summary>
    public static string? CanonicalAddress(string? text)
    {
        // A zone index such as fe80::1%eth0 is refused outright, so the same address with or
        // without a zone never yields two spellings.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('%') || !IPAddress.TryParse(text.Trim(), out var address))
        {
            return null;
        }
        var unmapped = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return unmapped.ToString();
    }

    /// <summary>
    /// Name the flag in an inbound detection's summary when its address
    /// is on a flag list. Nothing else changes: the category, the severity, and the
    /// decision all stand, because the feed remains indicator tier.
    /// </summary>
    public static Detection WithInboundContext(Detection detection, ThreatIndicators flagged)
    {
        System.ArgumentNullException.ThrowIfNull(detection);
        System.ArgumentNullException.ThrowIfNull(flagged);
        // An existing flagged_by key means the detection was already annotated, so a second call
        // returns it unchanged rather than appending the sentence twice.
        if (flagged.NetworkCount == 0
            || !InboundCategories.Contains(detection.Category)
            || detection.Evidence.ContainsKey("flagged_by"))
        {
            return detection;
        }
        // The Source field wins. The evidence address is used only as a fallback, and only when it
        // is a string that canonicalises.
        var address = detection.Source
            ?? (detection.Evidence.TryGetValue("address", out var value) && value is string text ? CanonicalAddress(text) : null);
        if (address is null || flagged.MatchAddress(address) is not { } group)
        {
            return detection;
        }

        // A summary carries at most 1024 code points, and the flag
        // sentence is the less important of the two.
        var sentence = " " + address + " is " + group + ".";
        // Both lengths are in code points, not UTF-16 units. When the sentence would push the
        // total past 1024, the summary is left as it was, but flagged_by is still recorded.
        var summary = TextRules.CodePointLength(detection.Summary) + TextRules.CodePointLength(sentence) <= 1024
            ? detection.Summary + sentence
            : detection.Summary;
        // The evidence is copied so the caller's detection is never mutated. Only the summary and
        // evidence differ in the returned detection.
        var evidence = detection.Evidence.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        evidence["flagged_by"] = group;
        return new Detection(
            detection.Category, detection.Severity, summary, detection.Source, evidence,
            detection.ObservedAt, detection.EventId, detection.ResponseAuthorized, detection.ResponseExempt);
    }

    private static readonly HashSet<string> InboundCategories = new(StringComparer.Ordinal)
    {
        "host.brute_force", "auth.ssh_bruteforce", "auth.ssh_new_source", "auth.ssh_preauth_hold"
    };

    /// <summary>One notification an hour per address.</summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromHours(1);
}

/// <summary>
/// Admits one notification per address per hour; repeats within the hour
/// are held back.
/// </summary>
public sealed class FlagThrottle
{
    private const int MaxRemembered = 4096;

    /// <summary>How many repeat notifications were held back.</summary>
    public long Suppressed { get; private set; }

    public bool Admit(string address, DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrEmpty(address);
        // Text that is not an address is keyed as given, so it is still throttled, just without
        // canonical matching.
        var key = FlagTier.CanonicalAddress(address) ?? address;
        // Duration makes the gap absolute, so a timestamp earlier than the stored one still counts
        // as within the hour instead of releasing a repeat early.
        if (reported.TryGetValue(key, out var last) && (at - last).Duration() < FlagTier.RepeatWindow)
        {
            Suppressed++;
            return false;
        }
        // Pruning runs only when the map is full and a new address arrives, so an address already
        // remembered never triggers eviction.
        if (reported.Count >= MaxRemembered && !reported.ContainsKey(key))
        {
            // Forget the ones that are old enough to be reported again anyway.
            foreach (var id in reported.Where(pair => (at - pair.Value).Duration() >= FlagTier.RepeatWindow).Select(pair => pair.Key).ToList())
            {
                reported.Remove(id);
            }
            if (reported.Count >= MaxRemembered)
            {
                // If every remembered entry is still inside the hour, the one admitted longest ago
                // is dropped. That address may then be notified again before its hour ends.
                reported.Remove(reported.MinBy(pair => pair.Value).Key);
            }
        }
        reported[key] = at;
        return true;
    }

    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
}

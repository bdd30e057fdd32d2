/*
 * Parses the response.quarantine section of config.json into a settings record, and derives from
 * an allow list the address ranges a quarantine blocks. FromJson validates strictly: unknown keys,
 * wrong types and out-of-range values throw ArgumentException, while an absent key keeps its
 * default. BlockedRanges computes, per family, every address outside loopback and the allowed
 * addresses, as the dash ranges that the Windows firewall rules take as remote addresses.
 */
using System.Numerics;
using System.Text.Json;

namespace LansaVio.Core.Response;

/// <summary>
/// The quarantine profile as written under <c>response.quarantine</c> in config.json.
/// </summary>
public sealed record QuarantineSettings(
    bool Enabled,
    IReadOnlySet<string> AutoCategories,
    int Minutes,
    IReadOnlyList<System.Net.IPAddress> Allow)
{
    /// <summary>Detections that quarantine the host on their own; everything else waits for a command.</summary>
    public static IReadOnlySet<string> DefaultAutoCategories { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "deception.decoy_file", "deception.decoy_file_changed", "deception.honey_credential" };

    /// <summary>The profile in effect when config.json has no response.quarantine section.</summary>
    public static QuarantineSettings Off { get; } = new(false, DefaultAutoCategories, DefaultMinutes, []);

    public const int DefaultMinutes = 60;

    /// <summary>The most addresses that stay reachable during a quarantine.</summary>
    public const int MaxAllow = 8;

    /// <summary>The section as it stands; a broken one is an error.</summary>
    public static QuarantineSettings FromJson(JsonElement value)
    {
        try
        {
            // Read raises ArgumentException for known faults, and those pass through unchanged. An
            // InvalidOperationException from the JSON reader is rewrapped, so callers only need to
            // catch ArgumentException.
            return Read(value);
        }
        catch (InvalidOperationException exception)
        {
            throw new ArgumentException("response.quarantine holds text that is not valid", exception);
        }
    }

    private static QuarantineSettings Read(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("response.quarantine must be an object");
        }
        foreach (JsonProperty property in value.EnumerateObject())
        {
            // _comment is accepted and ignored, so the section can carry a note.
            if (property.Name is not ("_comment" or "enabled" or "auto_categories" or "minutes" or "allow"))
            {
                throw new ArgumentException("response.quarantine." + property.Name + " is not a known setting");
            }
        }
        // The switch only runs when the key exists. An absent key means disabled, while a string
        // or number such as "true" or 1 throws.
        bool enabled = value.TryGetProperty("enabled", out JsonElement enabledValue) && enabledValue.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new ArgumentException("response.quarantine.enabled must be true or false"),
        };
        IReadOnlySet<string> categories = DefaultAutoCategories;
        if (value.TryGetProperty("auto_categories", out JsonElement categoriesValue))
        {
            if (categoriesValue.ValueKind != JsonValueKind.Array || categoriesValue.GetArrayLength() > 32)
            {
                throw new ArgumentException("response.quarantine.auto_categories must be a list of detection categories (empty: only on request)");
            }
            // Non-string items become an empty name and so fail the check below. Duplicates
            // collapse in the set, and an empty array gives an empty set, meaning no automatic
            // quarantine.
            categories = categoriesValue.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()! : "")
                .Select(name =>
                {
                    if (name.Length is <= 0 or > 96 || !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-' or '.'))
                    {
                        throw new ArgumentException("response.quarantine.auto_categories holds an invalid category name");
                    }
                    return name;
                })
                .ToHashSet(StringComparer.Ordinal);
        }
        int minutes = DefaultMinutes;
        if (value.TryGetProperty("minutes", out JsonElement minutesValue))
        {
            // TryGetInt32 rejects fractions and values beyond int, so 30 passes while 4 or 30.5
            // throw.
            if (minutesValue.ValueKind != JsonValueKind.Number || !minutesValue.TryGetInt32(out int given) || given is < 5 or > 1440)
            {
                throw new ArgumentException("response.quarantine.minutes must be a whole number from 5 to 1440");
            }
            minutes = given;
        }
        List<System.Net.IPAddress> allow = [];
        if (value.TryGetProperty("allow", out JsonElement allowValue))
        {
            if (allowValue.ValueKind != JsonValueKind.Array || allowValue.GetArrayLength() > MaxAllow)
            {
                throw new ArgumentException("response.quarantine.allow must list at most " + MaxAllow.ToString() + " addresses that stay reachable");
            }
            foreach (JsonElement item in allowValue.EnumerateArray())
            {
                // Each entry must parse through ResponseAddress.Canonical. Duplicates are kept
                // here and removed later in BlockedRanges.
                System.Net.IPAddress? address = item.ValueKind == JsonValueKind.String
                    ? ResponseAddress.Canonical(item.GetString(), out _)
                    : null;
                if (address is null)
                {
                    throw new ArgumentException("response.quarantine.allow holds something that is not one exact address");
                }
                allow.Add(address);
            }
        }
        return new QuarantineSettings(enabled, categories, minutes, allow);
    }

    /// <summary>
    /// Per family, every address except loopback and the allowed ones, as dash ranges.
    /// </summary>
    public static IReadOnlyList<string> BlockedRanges(IEnumerable<System.Net.IPAddress> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        List<string> ranges = [];
        foreach (System.Net.Sockets.AddressFamily family in new[] { System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.AddressFamily.InterNetworkV6 })
        {
            int bits = family == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            BigInteger last = (BigInteger.One << bits) - 1;
            // Addresses go through ResponseAddress.Unmap and are kept only if they match this
            // family, then become sorted distinct numbers.
            List<BigInteger> holes = [.. allowed.Select(ResponseAddress.Unmap).Where(address => address.AddressFamily == family).Select(Number).Distinct().OrderBy(number => number)];
            // Loopback stays open in both families.
            (BigInteger, BigInteger) loopback = family == System.Net.Sockets.AddressFamily.InterNetwork
                ? (Number(System.Net.IPAddress.Parse("127.0.0.0")), Number(System.Net.IPAddress.Parse("127.255.255.255")))
                : (BigInteger.One, BigInteger.One);
            List<(BigInteger, BigInteger)> gaps = [];
            BigInteger start = BigInteger.Zero;
            foreach ((BigInteger low, BigInteger high) in holes.Select(number => (number, number)).Append(loopback).OrderBy(range => range.Item1))
            {
                if (low > start)
                {
                    gaps.Add((start, low - 1));
                }
                if (high + 1 > start)
                {
                    start = high + 1;
                }
            }
            if (start <= last)
            {
                gaps.Add((start, last));
            }
            // For IPv6 the open point ::1 leaves :: on its own, so the first range is ::-::
            // followed by ::2 up to the top.
            ranges.AddRange(gaps.Select(gap => Text(gap.Item1, family) + "-" + Text(gap.Item2, family)));
        }
        return ranges;
    }

    private static BigInteger Number(System.Net.IPAddress address)
    {
        return new BigInteger(address.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
    }

    private static string Text(BigInteger number, System.Net.Sockets.AddressFamily family)
    {
        int length = family == System.Net.Sockets.AddressFamily.InterNetwork ? 4 : 16;
        byte[] raw = number.ToByteArray(isUnsigned: true, isBigEndian: true);
        byte[] bytes = new byte[length];
        // ToByteArray drops leading zero bytes, so the value is right-aligned in a zeroed buffer
        // of 4 or 16 bytes. For 5 in IPv4 the bytes are 0,0,0,5, giving 0.0.0.5.
        Array.Copy(raw, 0, bytes, length - raw.Length, raw.Length);
        return new System.Net.IPAddress(bytes).ToString();
    }
}

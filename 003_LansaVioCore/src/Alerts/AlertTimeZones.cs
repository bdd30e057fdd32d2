/*
 * Resolves an operator-supplied zone id to a TimeZoneInfo by trying, in order, the id as given,
 * the platform's IANA-to-Windows and Windows-to-IANA conversions, and then the fixed Pairs table
 * read in both directions. Find wraps TryFind and throws when every attempt fails. Each attempt
 * goes through TrySystem, which turns the expected lookup exceptions into a false result. The two
 * dictionaries are built once from Pairs and are only read after that.
 */
namespace LansaVio.Core.Alerts;

/// Cross-platform time zone lookup. .NET's FindSystemTimeZoneById is
/// platform-native (Windows ids on Windows, IANA names on Unix). Operators
/// mostly write IANA names, so lookups convert across ids and fall back to a
/// table of common pairs.
public static class AlertTimeZones
{
    /// IANA name to Windows id pairs.
    private static readonly (string Iana, string Windows)[] Pairs =
    {
        ("Etc/UTC", "UTC"),
        ("America/New_York", "Eastern Standard Time"),
        ("America/Chicago", "Central Standard Time"),
        ("America/Denver", "Mountain Standard Time"),
        ("America/Phoenix", "US Mountain Standard Time"),
        ("America/Los_Angeles", "Pacific Standard Time"),
        ("America/Anchorage", "Alaskan Standard Time"),
        ("Pacific/Honolulu", "Hawaiian Standard Time"),
        ("America/Halifax", "Atlantic Standard Time"),
        ("America/St_Johns", "Newfoundland Standard Time"),
        ("America/Regina", "Canada Central Standard Time"),
        ("America/Indiana/Indianapolis", "US Eastern Standard Time"),
        ("America/Mexico_City", "Central Standard Time (Mexico)"),
        ("America/Bogota", "SA Pacific Standard Time"),
        ("America/Sao_Paulo", "E. South America Standard Time"),
        ("America/Argentina/Buenos_Aires", "Argentina Standard Time"),
        ("Atlantic/Reykjavik", "Greenwich Standard Time"),
        ("Europe/London", "GMT Standard Time"),
        ("Europe/Berlin", "W. Europe Standard Time"),
        ("Europe/Paris", "Romance Standard Time"),
        ("Europe/Warsaw", "Central European Standard Time"),
        ("Europe/Budapest", "Central Europe Standard Time"),
        ("Europe/Bucharest", "GTB Standard Time"),
        ("Europe/Kiev", "FLE Standard Time"),
        ("Europe/Istanbul", "Turkey Standard Time"),
        ("Europe/Moscow", "Russian Standard Time"),
        ("Africa/Cairo", "Egypt Standard Time"),
        ("Africa/Johannesburg", "South Africa Standard Time"),
        ("Africa/Lagos", "W. Central Africa Standard Time"),
        ("Africa/Nairobi", "E. Africa Standard Time"),
        ("Asia/Jerusalem", "Israel Standard Time"),
        ("Asia/Riyadh", "Arab Standard Time"),
        ("Asia/Dubai", "Arabian Standard Time"),
        ("Asia/Karachi", "Pakistan Standard Time"),
        ("Asia/Kolkata", "India Standard Time"),
        ("Asia/Calcutta", "India Standard Time"),
        ("Asia/Dhaka", "Bangladesh Standard Time"),
        ("Asia/Bangkok", "SE Asia Standard Time"),
        ("Asia/Singapore", "Singapore Standard Time"),
        ("Asia/Shanghai", "China Standard Time"),
        ("Asia/Tokyo", "Tokyo Standard Time"),
        ("Asia/Seoul", "Korea Standard Time"),
        ("Australia/Perth", "W. Australia Standard Time"),
        ("Australia/Adelaide", "Cen. Australia Standard Time"),
        ("Australia/Brisbane", "E. Australia Standard Time"),
        ("Australia/Sydney", "AUS Eastern Standard Time"),
        ("Pacific/Auckland", "New Zealand Standard Time"),
    };

    /// <summary>
    /// Grouping before ToDictionary keeps the first Windows id for each IANA name, so a repeated
    /// name would not make the type initializer throw. Keys compare case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> IanaToWindows =
        Pairs.GroupBy(pair => pair.Iana, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Windows, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Windows ids do repeat here: "India Standard Time" pairs with both Asia/Kolkata and
    /// Asia/Calcutta. First() keeps Asia/Kolkata because it comes earlier in Pairs, and without the
    /// grouping ToDictionary would throw on the duplicate key.
    /// </summary>
    private static readonly Dictionary<string, string> WindowsToIana =
        Pairs.GroupBy(pair => pair.Windows, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Iana, StringComparer.OrdinalIgnoreCase);

    /// The zone for an id, or TimeZoneNotFoundException.
    public static TimeZoneInfo Find(string id)
    {
        if (!TryFind(id, out var zone)) throw new TimeZoneNotFoundException("no time zone is named " + id);
        return zone;
    }

    public static bool TryFind(string id, out TimeZoneInfo zone)
    {
        // The out value is set to UTC before any early return, so a false result still carries
        // UTC. Callers must check the return value rather than the zone.
        zone = TimeZoneInfo.Utc;
        // The 64-character limit is checked before trimming, so surrounding spaces count toward
        // it.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64) return false;
        id = id.Trim();
        if (TrySystem(id, out zone)) return true;
        // For example, "America/Chicago" on Windows fails the direct lookup, converts to "Central
        // Standard Time", and resolves on that id.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows) && TrySystem(windows, out zone)) return true;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && TrySystem(iana, out zone)) return true;
        // Ids the platform cannot convert: go through the table of known pairs.
        if (IanaToWindows.TryGetValue(id, out var table) && TrySystem(table, out zone)) return true;
        // The reverse table handles Windows ids on a platform that cannot convert them. "India
        // Standard Time" maps to Asia/Kolkata, which still has to exist on the system.
        return WindowsToIana.TryGetValue(id, out var ianaTable) && TrySystem(ianaTable, out zone);
    }

    private static bool TrySystem(string id, out TimeZoneInfo zone)
    {
        // Only not-found, invalid-data and security exceptions are caught. Any other exception
        // escapes through TryFind and Find to their caller.
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or System.Security.SecurityException)
        {
            zone = TimeZoneInfo.Utc;
            return false;
        }
    }
}

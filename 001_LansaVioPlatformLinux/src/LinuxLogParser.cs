using System.Globalization;
using System.Text.RegularExpressions;

namespace LansaVio.Platform.Linux;

/// <summary>
/// Reads the lines of the plain authentication logs (<c>/var/log/auth.log</c>, <c>/var/log/secure</c>) that
/// rsyslog writes, in either of its two layouts: the traditional one, whose time stamp has neither year nor zone
/// (<c>Jan  5 10:00:00 host sshd[812]: ...</c>), and the high-precision one (<c>2024-01-05T10:00:00.123456+01:00
/// host sshd[812]: ...</c>).
/// </summary>
public static class LinuxLogParser
{
    private static readonly Regex Traditional = new(
        @"^(?<month>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) +(?<day>\d{1,2}) (?<hour>\d{2}):(?<minute>\d{2}):(?<second>\d{2}) +(?<rest>.*)$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Precise = new(
        @"^(?<stamp>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})(?:\.(?<fraction>\d{1,9}))?(?<zone>Z|[+-]\d{2}:\d{2}) +(?<rest>.*)$",
        RegexOptions.CultureInvariant);

    // The host name, then the tag: the program, its process id in brackets when it gave one, and a colon.
    private static readonly Regex HostAndTag = new(
        @"^\S+ +(?<program>[^\s\[\]:]{1,64})(?:\[\d+\])?: ?(?<message>.*)$",
        RegexOptions.CultureInvariant);

    // The kernel's own clock in front of its messages: seconds since start-up.
    private static readonly Regex KernelClock = new(
        @"^\[ *(?<seconds>\d{1,10})\.(?<fraction>\d{1,9})\] ?",
        RegexOptions.CultureInvariant);

    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// One syslog line as an entry, or <see langword="null" /> when the line is not one. A traditional time stamp
    /// is read as a time in <paramref name="zone" />, in the year that puts it nearest to <paramref name="now" />,
    /// so a line from the last days of December read in January belongs to the year before.
    /// </summary>
    public static LinuxLogEntry? ParseSyslog(string line, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(zone);
        line = line.TrimEnd('\r', '\n');
        DateTimeOffset at;
        string rest;
        Match match;
        if ((match = Traditional.Match(line)).Success)
        {
            var month = Array.IndexOf(Months, match.Groups["month"].Value) + 1;
            var day = int.Parse(match.Groups["day"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var hour = int.Parse(match.Groups["hour"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var minute = int.Parse(match.Groups["minute"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            var second = int.Parse(match.Groups["second"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            if (day < 1 || hour > 23 || minute > 59 || second > 59)
                return null;
            var year = TimeZoneInfo.ConvertTime(now, zone).Year;
            DateTimeOffset? nearest = null;
            foreach (var candidate in new[] { year - 1, year, year + 1 })
            {
                // 29 February stands only in leap years, so some candidates do not exist.
                if (candidate is < 1 or > 9998 || day > DateTime.DaysInMonth(candidate, month))
                    continue;
                var local = new DateTime(candidate, month, day, hour, minute, second, DateTimeKind.Unspecified);
                var stamp = new DateTimeOffset(local, zone.GetUtcOffset(local));
                if (nearest is null || (stamp - now).Duration() < (nearest.Value - now).Duration())
                    nearest = stamp;
            }
            if (nearest is null)
                return null;
            at = nearest.Value;
            rest = match.Groups["rest"].Value;
        }
        else if ((match = Precise.Match(line)).Success)
        {
            // DateTimeOffset reads at most seven fractional digits; rsyslog writes six.
            var fraction = match.Groups["fraction"].Success ? "." + match.Groups["fraction"].Value[..Math.Min(7, match.Groups["fraction"].Length)] : "";
            if (!DateTimeOffset.TryParse(match.Groups["stamp"].Value + fraction + match.Groups["zone"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
                return null;
            rest = match.Groups["rest"].Value;
        }
        else
        {
            return null;
        }
        var tag = HostAndTag.Match(rest);
        if (!tag.Success)
            return null;
        var program = tag.Groups["program"].Value;
        var message = tag.Groups["message"].Value;
        if (program != "kernel")
            return new LinuxLogEntry(at, program, message);
        TimeSpan? sinceBoot = null;
        if (KernelClock.Match(message) is { Success: true } clock)
        {
            var fraction = clock.Groups["fraction"].Value;
            var ticks = long.Parse(fraction[..Math.Min(7, fraction.Length)].PadRight(7, '0'), NumberStyles.None, CultureInfo.InvariantCulture);
            sinceBoot = TimeSpan.FromSeconds(long.Parse(clock.Groups["seconds"].Value, NumberStyles.None, CultureInfo.InvariantCulture)) + TimeSpan.FromTicks(ticks);
            message = message[clock.Length..];
        }
        return new LinuxLogEntry(at, program, message) { Kernel = true, SinceBoot = sinceBoot };
    }
}

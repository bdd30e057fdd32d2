using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Protocol;

/// <summary>
/// Pure definitions of the operator heartbeat event: an authenticated peer
/// saying it is running, carrying no sensitive material.
/// </summary>
public static class SensorHeartbeat
{
    /// <summary>
    /// Category and Statement are fixed; Statement always opens every summary Summary builds.
    /// </summary>
    public const string Category = "sensor.heartbeat";
    public const string Statement = "Authenticated monitoring peer is alive; not a security incident.";

    /// <summary>Field cap: heartbeat summaries stay small and readable.</summary>
    public const int MaxFields = 16;

    public const string StateField = "state";
    public const string Stopping = "stopping";

    // Closed schemas: this is a wire parser, so the shape
    // is part of its contract.  Keys are lowercase with underscores; values
    // are matched token fragments ("2.8.7", maintenance window "23-06").
    private static readonly Regex Key = new(@"\A[a-z][a-z_]{0,31}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Value = new(@"\A[A-Za-z0-9_.:+\-]{1,64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The closed field set a sender can attach to a heartbeat: liveness
    /// (<c>state</c>) plus the drift the sensor knows locally.  Sensor-
    /// controlled text never enters a summary verbatim -- closed schema,
    /// every value validated by <see cref="Value"/>.
    /// </summary>
    public static string Summary(
        string version,
        string mode,
        bool? ready,
        bool? restartPending = null,
        int? windowStartHour = null,
        int? windowEndHour = null,
        IEnumerable<KeyValuePair<string, string>>? extra = null)
    {
        // A list rather than a dictionary keeps insertion order, so fixed fields always appear
        // before extras.
        var fields = new List<KeyValuePair<string, string>>();
        Add("version", version, fields);
        Add("mode", mode, fields);
        // A null flag leaves the field out; it is not written as false.
        Add("ready", ready is null ? null : ready.Value ? "true" : "false", fields);
        Add("restart_pending", restartPending is null ? null : restartPending.Value ? "true" : "false", fields);
        // Both hours must lie in 0..23, or the window is dropped entirely; for example 23 and 6
        // give "23-6".
        if (windowStartHour is { } from and >= 0 and <= 23 &&
            windowEndHour is { } to and >= 0 and <= 23)
        {
            // Hours are ints, so this is always a known-good heartbeat value.
            Add("restart_window", $"{from}-{to}", fields);
        }

        // Extra fields go in after the fixed ones; keys already present are
        // skipped, so a duplicate cannot shadow the authoritative value.
        foreach (var (key, raw) in extra ?? [])
        {
            // The count check sits before Add, and Add can still refuse a bad value, so at most
            // MaxFields fields are kept.
            if (key is null || !Key.IsMatch(key) || fields.Count >= MaxFields ||
                fields.Exists(field => field.Key == key))
            {
                continue;
            }
            Add(key, raw, fields);
        }

        // Output looks like "<Statement> version=2.8.7 mode=x ready=true"; Value allows no spaces,
        // so each field stays one token.
        var builder = new StringBuilder(Statement);
        foreach (var (key, value) in fields)
        {
            builder.Append(' ').Append(key).Append('=').Append(value);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Parse is lenient: bad tokens are skipped, never thrown, and the words of the statement are
    /// dropped because they contain no '='.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string? summary)
    {
        // Sorted with ordinal order, so the result is the same whatever order the fields arrived
        // in.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(summary))
        {
            return fields;
        }
        foreach (var token in summary.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = token.IndexOf('=', StringComparison.Ordinal);
            // equals <= 0 skips tokens with no '=' or with an empty key; the cap keeps at most
            // MaxFields accepted fields.
            if (equals <= 0 || fields.Count >= MaxFields)
            {
                continue;
            }
            string key = token[..equals];
            string value = token[(equals + 1)..];
            // The first occurrence of a key wins, the same way Summary does it.
            if (Key.IsMatch(key) && Value.IsMatch(value) && !fields.ContainsKey(key))
            {
                fields[key] = value;
            }
        }
        return fields;
    }

    /// <summary>
    /// Renders a sender's <c>"HH-HH"</c> maintenance window for operator
    /// text, or <c>null</c> when it is absent or malformed (already
    /// Value-validated by Parse).
    /// </summary>
    public static string? DescribeWindow(string? value)
    {
        if (value is null)
        {
            return null;
        }
        // Value allows '-', so a window like "1-2-3" gets here and is rejected by the two-halves
        // check.
        var halves = value.Split('-');
        // NumberStyles.None refuses signs and spaces, so "+5-6" is null; "07-6" gives "7:00 to
        // 6:00".
        if (halves.Length != 2 ||
            !int.TryParse(halves[0], NumberStyles.None, CultureInfo.InvariantCulture, out int from) || from > 23 ||
            !int.TryParse(halves[1], NumberStyles.None, CultureInfo.InvariantCulture, out int to) || to > 23)
        {
            return null;
        }
        return $"{from.ToString(CultureInfo.InvariantCulture)}:00 to {to.ToString(CultureInfo.InvariantCulture)}:00";
    }

    /// <summary>
    /// Values that are null or fail the Value pattern are left out silently, never escaped or cut.
    /// </summary>
    private static void Add(string key, string? value, List<KeyValuePair<string, string>> fields)
    {
        if (value is not null && Value.IsMatch(value))
        {
            fields.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}

/*
 * Defines five ordered severity levels and converts them to and from lower-case wire strings;
 * ToWire and Parse are inverses, and each throws on any value outside those five.
 */
namespace LansaVio.Core.Model;

// Ordered so that severity comparisons read naturally.
public enum Severity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}

public static class SeverityNames
{
    public static string ToWire(this Severity severity) => severity switch
    {
        Severity.Info => "info",
        Severity.Low => "low",
        Severity.Medium => "medium",
        Severity.High => "high",
        Severity.Critical => "critical",
        _ => throw new ArgumentOutOfRangeException(nameof(severity)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "High" or " high" throws instead of parsing.
    /// </summary>
    public static Severity Parse(string value) => value switch
    {
        "info" => Severity.Info,
        "low" => Severity.Low,
        "medium" => Severity.Medium,
        "high" => Severity.High,
        "critical" => Severity.Critical,
        _ => throw new ArgumentException("invalid severity"),
    };
}

/*
 * Turns free text, family names, IP literals and doubles into bounded, canonical strings. Length
 * limits count Unicode code points. SafeText and SanitizeSummary build on that to strip control
 * characters, collapse whitespace and redact inline secrets. TryParseStrict feeds both ExactIp's
 * canonical text, using FormatIPv6 for IPv6, and PackedAddress's raw bytes.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Protocol;

public static class TextRules
{
    private static readonly char[] FamilySeparators = ['.', ':', '/'];
    /// <summary>
    /// Keys are looked up after lowercasing; heads not listed here pass through unchanged to the
    /// Family check.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FamilyAliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["application"] = "http",
        ["https"] = "http",
        ["web"] = "http",
        ["authentication"] = "auth",
        ["tcp"] = "network",
        ["udp"] = "network",
        ["icmp"] = "network",
    };

    private static readonly Regex StrictIPv4 =
        new(@"\A(?:(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\z", RegexOptions.CultureInvariant);

    public static int CodePointLength(string value)
    {
        // Counts Unicode scalar values, not UTF-16 code units.
        int count = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            count++;
        }
        return count;
    }

    public static string TruncateCodePoints(string value, int maximum)
    {
        if (maximum < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }

        // The offset counts UTF-16 code units; advancing by whole runes
        // never splits a surrogate pair.
        int offset = 0;
        int count = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Checked before advancing, so maximum 0 yields an empty string; for 'a😀b' with
            // maximum 2 the offset stops at 3, after the two-unit emoji.
            if (count == maximum)
            {
                break;
            }
            offset += rune.Utf16SequenceLength;
            count++;
        }
        return offset == value.Length ? value : value[..offset];
    }

    public static string SafeText(string value, int maximum)
    {
        ArgumentNullException.ThrowIfNull(value);
        var transformed = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // C0 control characters and DEL become spaces; everything else, including non-ASCII,
            // is kept.
            transformed.Append(ch is >= (char)0x20 and not (char)0x7f ? ch : ' ');
        }
        // Splitting on null splits on all Unicode whitespace; joining the non-empty pieces trims
        // and collapses runs, so ' a  b ' becomes 'a b'.
        var normalized = string.Join(' ', transformed.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return TruncateCodePoints(normalized, maximum);
    }

    public static string SanitizeSummary(string value)
    {
        var safe = SafeText(value, 4096);
        // Redaction runs on the 4096-code-point text and keeps each match's first group before
        // '=[REDACTED]'; the 512 cap then applies to the redacted result.
        var redacted = CorrelationConstants.InlineSecret.Replace(safe, match => match.Groups[1].Value + "=[REDACTED]");
        return TruncateCodePoints(redacted, 512);
    }

    public static string NormalizeFamily(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("invalid family");
        }
        var parts = normalized.Split(FamilySeparators, 2);
        var head = parts[0];
        // 'HTTPS/1.1' lowercases, splits at the first separator to 'https' and maps to 'http';
        // 'TCP:443' becomes 'network', while an unlisted head like 'dns' stays as it is.
        var canonical = FamilyAliases.TryGetValue(head, out var alias) ? alias : head;
        if (!CorrelationConstants.Family.IsMatch(canonical))
        {
            throw new ArgumentException("invalid family");
        }
        return canonical;
    }

    public static string? ExactIp(string? value, string name)
    {
        if (value is null)
        {
            return null;
        }
        if (!TryParseStrict(value, out var parsed))
        {
            throw new ArgumentException($"{name} must be an exact IP address");
        }
        return parsed.AddressFamily == AddressFamily.InterNetworkV6 ? FormatIPv6(parsed) : parsed.ToString();
    }

    /// <summary>
    /// Parses exact literals only: no host names, no IPv6 scope suffix,
    /// no short-form IPv4 (which .NET otherwise accepts), and
    /// IPv4-mapped IPv6 normalizes to IPv4.
    /// </summary>
    internal static bool TryParseStrict(string value, out IPAddress address)
    {
        address = IPAddress.None;
        if (value.Length == 0 || value.Length > 64)
        {
            return false;
        }
        if (value.Contains(':', StringComparison.Ordinal))
        {
            // Rejects scope ids, bracketed or prefixed forms and surrounding whitespace before
            // IPAddress.TryParse could accept them.
            if (value.Contains('%', StringComparison.Ordinal) || value.Contains('[', StringComparison.Ordinal) ||
                value.Contains('/', StringComparison.Ordinal) || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]))
            {
                return false;
            }
            if (!IPAddress.TryParse(value, out var parsedIpv6) || parsedIpv6.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }
            address = parsedIpv6.IsIPv4MappedToIPv6 ? parsedIpv6.MapToIPv4() : parsedIpv6;
            return true;
        }
        if (!StrictIPv4.IsMatch(value))
        {
            return false;
        }
        address = IPAddress.Parse(value);
        return true;
    }

    internal static byte[] PackedAddress(string value)
    {
        if (!TryParseStrict(value, out var address))
        {
            throw new ArgumentException("source must be an exact IP address");
        }
        return address.GetAddressBytes();
    }

    public static string FormatFloat(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("non-finite number");
        }
        // Sign is taken separately so -0.0 prints '-0.0'; the digits below come from the
        // magnitude.
        var negative = double.IsNegative(value);
        // 'R' yields the shortest round-trip digits, possibly with an exponent such as '1E+17' or
        // '1.5E-05'.
        var raw = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        var exponent = 0;
        var mantissa = raw;
        int exponentIndex = raw.IndexOf('E', StringComparison.Ordinal);
        if (exponentIndex >= 0)
        {
            mantissa = raw[..exponentIndex];
            exponent = int.Parse(raw[(exponentIndex + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
        int dot = mantissa.IndexOf('.', StringComparison.Ordinal);
        var whole = dot < 0 ? mantissa : mantissa[..dot];
        var fraction = dot < 0 ? string.Empty : mantissa[(dot + 1)..];
        var digits = whole + fraction;
        // pointPosition is the count of digits before the point; for "1.5E-05" whole is "1", so
        // pointPosition is -4.
        var pointPosition = whole.Length + exponent;
        // Leading zeros shift the point left: 0.001 gives digits '0001' at position 1, becoming
        // '1' at position -2 and printing '0.001'.
        var leading = 0;
        while (leading < digits.Length && digits[leading] == '0')
        {
            leading++;
        }
        digits = digits[leading..];
        pointPosition -= leading;
        // The point position already fixes the magnitude, so 100 becomes digits '1' at position 3
        // and prints '100.0'.
        digits = digits.TrimEnd('0');
        var sign = negative ? "-" : string.Empty;
        if (digits.Length == 0)
        {
            return sign + "0.0";
        }
        string body;
        // Values below 1e-4 or at or above 1e16 use scientific form: 1e17 has position 18 and
        // prints '1e+17', and 1.5E-05 prints '1.5e-05'.
        if (pointPosition <= -4 || pointPosition > 16)
        {
            var mantissaExponent = pointPosition - 1;
            body = digits[..1] + (digits.Length > 1 ? "." + digits[1..] : string.Empty) + "e" +
                (mantissaExponent < 0 ? "-" : "+") + Math.Abs(mantissaExponent).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');
        }
        else if (pointPosition <= 0)
        {
            body = "0." + new string('0', -pointPosition) + digits;
        }
        else if (pointPosition >= digits.Length)
        {
            body = digits + new string('0', pointPosition - digits.Length) + ".0";
        }
        else
        {
            body = digits[..pointPosition] + "." + digits[pointPosition..];
        }
        return sign + body;
    }

    internal static string FormatIPv6(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        var groups = new int[8];
        for (int i = 0; i < 8; i++)
        {
            groups[i] = (bytes[i * 2] << 8) | bytes[i * 2 + 1];
        }

        int bestStart = -1;
        int bestLength = 0;
        int run = -1;
        // Running to 8 inclusive closes a zero run that reaches the last group.
        for (int i = 0; i <= 8; i++)
        {
            if (i < 8 && groups[i] == 0)
            {
                run = run < 0 ? i : run;
                continue;
            }
            // Strictly greater keeps the first of equally long runs: for 2001:db8:0:0:1:0:0:1 the
            // run at group 2 wins.
            if (run >= 0 && i - run > bestLength)
            {
                bestStart = run;
                bestLength = i - run;
            }
            run = -1;
        }

        var output = new StringBuilder();
        for (int i = 0; i < 8; i++)
        {
            // A single zero group is never shortened to '::'; the example above prints
            // '2001:db8::1:0:0:1'.
            if (bestLength > 1 && i == bestStart)
            {
                output.Append("::");
                i += bestLength - 1;
                continue;
            }
            if (output.Length > 0 && output[^1] != ':')
            {
                output.Append(':');
            }
            // Lowercase hex without leading zeros, so 0x0db8 prints 'db8'.
            output.Append(groups[i].ToString("x", CultureInfo.InvariantCulture));
        }
        return output.ToString();
    }
}

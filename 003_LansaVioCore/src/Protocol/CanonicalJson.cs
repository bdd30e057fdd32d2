using System.Globalization;
using System.Text;

namespace LansaVio.Core.Protocol;

/// <summary>
/// The one byte form of a flat correlation object: keys in ordinal order, no insignificant whitespace, strings as
/// UTF-8 with only the quote, the backslash and control characters escaped, integers as digits and floating-point
/// numbers as <see cref="TextRules.FormatFloat"/> writes them. The same object always gives the same bytes.
/// </summary>
public static class CanonicalJson
{
    /// <summary>Refuses text that is not valid Unicode (a lone surrogate) instead of replacing it.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Encodes an object whose values are text, booleans, integers, finite numbers or null; anything else, and
    /// text that is not valid Unicode, throws an <see cref="ArgumentException"/>.
    /// </summary>
    public static byte[] Encode(IReadOnlyDictionary<string, object?> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new StringBuilder(256).Append('{');
        var first = true;
        foreach (var key in value.Keys.Order(StringComparer.Ordinal))
        {
            if (!first) builder.Append(',');
            first = false;
            WriteString(builder, key);
            builder.Append(':');
            switch (value[key])
            {
                case null: builder.Append("null"); break;
                case string text: WriteString(builder, text); break;
                case bool flag: builder.Append(flag ? "true" : "false"); break;
                case int number: builder.Append(number.ToString(CultureInfo.InvariantCulture)); break;
                case long number: builder.Append(number.ToString(CultureInfo.InvariantCulture)); break;
                // FormatFloat refuses NaN and the infinities, which JSON cannot carry.
                case double number: builder.Append(TextRules.FormatFloat(number)); break;
                default: throw new ArgumentException($"canonical JSON cannot carry the value of {key}");
            }
        }
        return StrictUtf8.GetBytes(builder.Append('}').ToString());
    }

    private static void WriteString(StringBuilder builder, string text)
    {
        builder.Append('"');
        foreach (var character in text)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                case < ' ': builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: builder.Append(character); break;
            }
        }
        builder.Append('"');
    }
}

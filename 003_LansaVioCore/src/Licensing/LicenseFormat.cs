using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace LansaVio.Core.Licensing;

/// <summary>
/// The licence file: what it looks like on disc, how it is canonicalised, and how it is checked. The signature is
/// the whole of the protection: parse, then verify, then act, and a mutated or incomplete file must be refused the
/// same as one that is not there at all.
///
/// The file is JSON, schema "lansavio.license.v1":
///   { "schema", "license_id", "customer", "edition", "hosts", "features", "issued", "expires", "signature" }
/// issued and expires are UTC, "yyyy-MM-ddTHH:mm:ssZ". The signature covers every field except itself.
///
/// The signed bytes are the canonical form: a JSON object with the signature removed, its keys in ordinal order,
/// no insignificant whitespace, and every string written with \uXXXX for anything outside ASCII, so the same
/// licence canonicalises to the same bytes in any build and the file itself needs no particular encoding. On top
/// of that the canonicaliser reads each number as text and insists it really is a whole number: a 1e21 in a
/// licence is otherwise silently "ten to the twenty-first" as a double, and such a file is refused.
/// The file is formatted: Document() writes the same body indented one field to a line, with a new line at the
/// end, which is what an operator reads. The signature covers the canonical form, never these bytes, so a file
/// written as compact JSON with the same content reads the same.
/// </summary>
public static class LicenseFormat
{
    /// <summary>
    /// The value every file must carry in "schema"; any other value is refused before the other
    /// fields are looked at.
    /// </summary>
    public const string Schema = "lansavio.license.v1";

    // A licence is small. Anything larger is not one, and nothing here has to do work proportional to the size.
    public const int MaxFileBytes = 16 * 1024;

    /// <summary>
    /// Counted in UTF-16 characters, as string.Length counts them, not in bytes.
    /// </summary>
    public const int MaxCustomerLength = 200;

    public const int MaxEditionLength = 32;

    public const int MaxFeatureLength = 64;

    public const int MaxFeatures = 32;

    /// <summary>
    /// A licence for more hosts than this is refused, and the check also keeps the count inside an
    /// int.
    /// </summary>
    public const int MaxHosts = 1_000_000;

    // A P-256 signature in IEEE P1363 form (r then s): exactly 64 bytes.
    public const int SignatureLength = 64;

    // The one time format the schema uses, so that issued and expires compare and hash as the same bytes.
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    // The parser is capped before it can be asked to do much work: the file is 16 KiB at the most and its JSON
    // nests four levels at the most.

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 4,
    };

    private static readonly JavaScriptEncoder AsciiOnly = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin);

    private static readonly JsonWriterOptions CanonicalOptions = new()
    {
        Indented = false,
        Encoder = AsciiOnly,
    };

    // The file an operator reads: one field to a line, with the relaxed encoder so that text stays readable, a new
    // line at the end. Signing is over the canonical form, so this layout does not affect the signature.
    private static readonly JsonWriterOptions FileOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // The fields a licence may have, in the order Document() writes them.
    public static IReadOnlyList<string> Fields { get; } =
        Array.AsReadOnly(["schema", "license_id", "customer", "edition", "hosts", "features", "issued", "expires", "signature"]);

    private const string SignatureField = "signature";

    // A file may start with a UTF-8 byte order mark; it is skipped before parsing.
    private static ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// The bytes a licence is signed over: the canonical form of the document Document() writes without a
    /// signature, checked by the same rules a licence file is checked by when it is read.
    /// </summary>
    public static byte[] SigningBytes(License license)
    {
        // The whole-second check below must come first: a fraction of a second would be dropped by
        // FormatTime and the signature would cover a different time than the one passed in.
        ArgumentNullException.ThrowIfNull(license);
        if (license.Issued.Ticks % TimeSpan.TicksPerSecond != 0
            || license.Expires.Ticks % TimeSpan.TicksPerSecond != 0)
        {
            throw new ArgumentException("issued and expires must be whole seconds", nameof(license));
        }

        // The document is written and parsed again, so a licence is signed only over bytes that
        // would pass the same Check a reader applies. A licence that could never be read back is
        // refused here instead of being signed.
        using var document = JsonDocument.Parse(Document(license, []), ReadOptions);
        try
        {
            Check(document.RootElement, requireSignature: false);
            return Canonical(document.RootElement);
        }
        catch (FormatException ex)
        {
            // A bad licence handed in by the caller is an argument error here, not a file format
            // error.
            throw new ArgumentException(ex.Message, nameof(license));
        }
    }

    /// <summary>
    /// The licence file an operator reads on the endpoint. Indented, one field to a line, with a new line at the
    /// end, and fields in the order of <see cref="Fields"/>. An empty signature (as SigningBytes(License) above
    /// uses) writes the file with no signature field at all.
    /// </summary>
    public static byte[] Document(License license, ReadOnlySpan<byte> signature)
    {
        ArgumentNullException.ThrowIfNull(license);

        // 1024 bytes is a starting capacity only; the buffer grows if a licence needs more.
        var buffer = new ArrayBufferWriter<byte>(1024);
        using (var writer = new Utf8JsonWriter(buffer, FileOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("schema", Schema);
            writer.WriteString("license_id", license.Id);
            writer.WriteString("customer", license.Customer);
            writer.WriteString("edition", license.Edition);
            writer.WriteNumber("hosts", license.Hosts);
            writer.WriteStartArray("features");
            foreach (var feature in license.Features)
            {
                writer.WriteStringValue(feature);
            }

            writer.WriteEndArray();
            writer.WriteString("issued", FormatTime(license.Issued));
            writer.WriteString("expires", FormatTime(license.Expires));
            // The signature is written last, after expires, so the printed order matches Fields.
            if (!signature.IsEmpty)
            {
                writer.WriteString(SignatureField, Convert.ToBase64String(signature));
            }

            writer.WriteEndObject();
        }

        // The new line is written after the writer is disposed, which flushes the JSON first, so
        // it always comes at the very end of the file.
        buffer.Write("\n"u8);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>The canonical form of <paramref name="document"/>, which must be the ROOT element of a parsed document.</summary>
    public static byte[] Canonical(JsonElement document)
    {
        // Only an object can be canonicalised; an array or a scalar at the root is refused.
        if (document.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("the licence file must hold one JSON object");
        }

        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer, CanonicalOptions))
        {
            try
            {
                // top is true only for the root, so a "signature" key is dropped only at the top
                // level and a nested one stays in the signed bytes.
                WriteCanonical(writer, document, top: true);
            }
            catch (InvalidOperationException)
            {
                // A string that is not valid Unicode cannot be written (the writer throws rather than substitute).
                throw new FormatException("the licence holds text that is not valid Unicode");
            }
        }

        return buffer.WrittenSpan.ToArray();
    }

    public static string FormatTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);

    public static bool TryParseTime(string text, out DateTimeOffset value)
    {
        value = default;
        // The length check refuses any text the exact format might still accept with extra or
        // missing digits. "2026-10-14T00:00:00Z" is 20 characters.
        return text is not null
            && text.Length == 20 // yyyy-MM-ddTHH:mm:ssZ
            && DateTimeOffset.TryParseExact(
                text,
                TimeFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out value);
    }

    /// <summary>Parse a licence file and check everything about it except the signature itself.</summary>
    internal static bool TryRead(ReadOnlyMemory<byte> content, out Parsed? parsed, out string problem)
    {
        parsed = null;

        // The size is checked before anything is parsed, so an oversized file costs no parser
        // work.
        if (content.Length > MaxFileBytes)
        {
            problem = "the licence file is larger than 16 KiB";
            return false;
        }

        if (content.Span.StartsWith(Utf8ByteOrderMark))
        {
            // Three bytes, the length of the byte order mark; the offset must change if the mark
            // does.
            content = content[3..];
        }

        try
        {
            using var document = JsonDocument.Parse(content, ReadOptions);
            // Every field is checked before the canonical bytes are built, so only a file that
            // passes Check reaches signature verification.
            var (license, signature) = Check(document.RootElement, requireSignature: true);
            parsed = new Parsed(license, signature!, Canonical(document.RootElement));
            problem = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            problem = "the licence file is not valid JSON";
        }
        catch (FormatException ex)
        {
            problem = ex.Message;
        }
        catch (InvalidOperationException)
        {
            // Canonical() turns this case into a FormatException itself; the catch here covers any
            // other point that throws it.
            problem = "the licence holds text that is not valid Unicode";
        }

        return false;
    }

    private static (License License, byte[]? Signature) Check(JsonElement root, bool requireSignature)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("the licence file must hold one JSON object");
        }

        // Ordinal comparison, so keys differing only in case count as different fields, which the
        // unknown-field check then refuses.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // A repeated key is refused, so no reader can pick a different copy of a field.
            if (!values.TryAdd(property.Name, property.Value))
            {
                throw new FormatException("the licence has the field " + Name(property.Name) + " more than once");
            }
        }

        // The schema is checked before the unknown-field check, so a file from another schema is
        // reported as that instead of as holding unknown fields. A missing schema is left to the
        // Text call further down.
        if (values.TryGetValue("schema", out var schema)
            && (schema.ValueKind != JsonValueKind.String || schema.GetString() != Schema))
        {
            throw new FormatException("unknown licence schema (this build reads lansavio.license.v1)");
        }

        foreach (var key in values.Keys)
        {
            if (!Fields.Contains(key, StringComparer.Ordinal))
            {
                throw new FormatException("the licence has an unknown field " + Name(key));
            }
        }

        // Schema.Length caps the length, but the value itself was already compared above; this
        // call only enforces presence and type.
        Text(values, "schema", Schema.Length);

        var id = Text(values, "license_id", 32);
        // The Text call already rejects anything longer than 32, so only a shorter id gets past it
        // to this length test.
        if (id.Length != 32 || !id.All(character => character is (>= 'a' and <= 'f') or (>= '0' and <= '9')))
        {
            throw new FormatException("the field \"license_id\" must be 32 lowercase hex characters");
        }

        // A name is shown in a tool's output, so one with a control character in it (a line split in a log) is
        // refused here rather than displayed.
        var customer = Text(values, "customer", MaxCustomerLength);
        if (string.IsNullOrWhiteSpace(customer) || customer.Any(char.IsControl))
        {
            throw new FormatException("the field \"customer\" must be a name without control characters");
        }

        var edition = Text(values, "edition", MaxEditionLength);
        if (!IsToken(edition))
        {
            throw new FormatException("the field \"edition\" must be a lowercase name (a-z, 0-9, '.', '_', '-')");
        }

        var hostsElement = Required(values, "hosts");
        // The raw text is checked before TryGetInt32, so 1e3 or 1.0 are refused even though they
        // stand for whole numbers.
        if (hostsElement.ValueKind != JsonValueKind.Number
            || !IsPlainInteger(hostsElement.GetRawText())
            || !hostsElement.TryGetInt32(out var hosts)
            || hosts < 1
            || hosts > MaxHosts)
        {
            throw new FormatException("the field \"hosts\" must be a whole number from 1 to "
                + MaxHosts.ToString(CultureInfo.InvariantCulture));
        }

        var featuresElement = Required(values, "features");
        if (featuresElement.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException("the field \"features\" must be a list of names");
        }

        // The list length is checked before any entry is looked at, which keeps the loop to at
        // most 32 entries.
        if (featuresElement.GetArrayLength() > MaxFeatures)
        {
            throw new FormatException("the field \"features\" lists more than "
                + MaxFeatures.ToString(CultureInfo.InvariantCulture) + " names");
        }

        var features = new List<string>();
        foreach (var element in featuresElement.EnumerateArray())
        {
            var text = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            if (text is null || text.Length > MaxFeatureLength || !IsToken(text))
            {
                throw new FormatException("every entry of \"features\" must be a lowercase name (a-z, 0-9, "
                    + "'.', '_', '-') of at most " + MaxFeatureLength.ToString(CultureInfo.InvariantCulture)
                    + " characters");
            }

            // A linear scan is enough: there are at most 32 entries.
            if (features.Contains(text, StringComparer.Ordinal))
            {
                throw new FormatException("the field \"features\" lists a name more than once");
            }

            features.Add(text);
        }

        var issued = Time(values, "issued");
        var expires = Time(values, "expires");
        // An equal expiry and issue time is refused too, so a licence always spans at least one
        // second.
        if (expires <= issued)
        {
            throw new FormatException("the licence expires before it was issued");
        }

        byte[]? signature = null;
        // SigningBytes passes false with no signature field present. A signature found anyway is
        // still checked for its form.
        if (requireSignature || values.ContainsKey(SignatureField))
        {
            // 128 characters is more than the 88 base64 characters that 64 bytes need; the decoded
            // length test below is the real check.
            var text = Text(values, SignatureField, 128);
            signature = new byte[SignatureLength];
            // Decoding into a 64-byte buffer fails on longer input, and written != 64 catches
            // shorter input, so only exactly 64 bytes pass.
            if (!Convert.TryFromBase64String(text, signature, out var written) || written != SignatureLength)
            {
                throw new FormatException("the field \"signature\" must be a base64 P-256 signature (64 bytes)");
            }
        }

        return (new License(id, customer, edition, hosts, features.AsReadOnly(), issued, expires), signature);
    }

    private static JsonElement Required(Dictionary<string, JsonElement> values, string name)
    {
        if (!values.TryGetValue(name, out var value))
        {
            throw new FormatException("the field \"" + name + "\" is missing");
        }

        return value;
    }

    private static string Text(Dictionary<string, JsonElement> values, string name, int maxLength)
    {
        var value = Required(values, name);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("the field \"" + name + "\" must be a string");
        }

        var text = value.GetString()!;
        if (text.Length == 0)
        {
            throw new FormatException("the field \"" + name + "\" is empty");
        }

        if (text.Length > maxLength)
        {
            throw new FormatException($"the field \"{name}\" is longer than {maxLength.ToString(CultureInfo.InvariantCulture)} characters");
        }

        return text;
    }

    private static DateTimeOffset Time(Dictionary<string, JsonElement> values, string name)
    {
        if (!TryParseTime(Text(values, name, 64), out var value))
        {
            throw new FormatException("the field \"" + name + "\" must be a UTC time like 2026-10-14T00:00:00Z");
        }

        return value;
    }

    private static bool IsToken(string text)
    {
        // The first character must be a letter, so a token never starts with a digit, '.', '_' or
        // '-'.
        if (text.Length == 0 || text[0] is < 'a' or > 'z')
        {
            return false;
        }

        return text.All(character =>
            character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-');
    }

    // An optional minus, then a run of at most 18 ASCII digits with no fraction and no exponent, and no avoidable
    // leading zeros (so that one number has one spelling). This is what stops one reader taking a licence number
    // as "ten to the twenty-first" as a double and another reading 1000000000000000000000.
    private static bool IsPlainInteger(string raw)
    {
        // "-" alone leaves no digits and is refused; "-0" passes this test.
        var digits = raw.StartsWith('-') ? raw[1..] : raw;
        // 18 digits always fit in a long, so TryGetInt64 after this check cannot overflow on
        // length alone. "0" is allowed, but "007" is not.
        return digits.Length is > 0 and <= 18
            && digits.All(char.IsAsciiDigit)
            && (digits.Length == 1 || digits[0] != '0');
    }

    // A name taken from a file is shown back to the operator, so one with a control character in it (a line split
    // in a log) is never echoed as such, and a long one is never echoed whole either.
    private static string Name(string name) =>
        name.Length <= 32 && IsToken(name) ? "\"" + name + "\"" : "(name not shown)";

    /// <summary>
    /// The one canonical form a JSON value reads as: keys in ordinal order, no insignificant whitespace, numbers
    /// written once checked to be whole, and every string escaped to ASCII.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool top)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var properties = new List<JsonProperty>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    // Check has already refused repeated keys at the top level; this check also
                    // covers nested objects.
                    if (!seen.Add(property.Name))
                    {
                        throw new FormatException("the licence has the field " + Name(property.Name) + " more than once");
                    }

                    if (top && property.Name == SignatureField)
                    {
                        continue;
                    }

                    properties.Add(property);
                }

                // The sort is by UTF-16 code unit order, the same in every culture and build.
                properties.Sort((left, right) => string.CompareOrdinal(left.Name, right.Name));
                writer.WriteStartObject();
                foreach (var property in properties)
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value, top: false);
                }

                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var element in value.EnumerateArray())
                {
                    WriteCanonical(writer, element, top: false);
                }

                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;

            case JsonValueKind.Number:
                // Only Int64-range integers are written back, as the writer spells them. With
                // IsPlainInteger, this gives each number exactly one canonical spelling.
                if (!IsPlainInteger(value.GetRawText()) || !value.TryGetInt64(out var number))
                {
                    throw new FormatException("licence numbers must be whole numbers without a fraction or exponent");
                }

                writer.WriteNumberValue(number);
                break;

            case JsonValueKind.True:
            case JsonValueKind.False:
                writer.WriteBooleanValue(value.GetBoolean());
                break;

            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;

            // A parsed element has no other kind, so this only matters if the switch is reached
            // with an undefined element.
            default:
                throw new FormatException("the licence holds a value that is not JSON");
        }
    }

    internal sealed record Parsed(License License, byte[] Signature, byte[] SignedBytes);
}

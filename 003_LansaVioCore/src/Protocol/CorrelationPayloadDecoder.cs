/*
 * Turns one raw correlation request body into either a CorrelationEnvelope or a
 * CorrelationIntervalSummary, or throws CorrelationRejectedException carrying a status code.
 * ParseObject enforces the size cap, strict UTF-8, JSON syntax, an object root and unique keys,
 * then hands back a JsonDocument that the public entry point disposes. The schema field routes to
 * an object reader, which first requires the exact field set of that schema and then reads each
 * value with a typed accessor. Structural problems become 400 and an empty or oversized body
 * becomes 413. Value problems, raised as ArgumentException by the accessors or the payload
 * constructors, become 422.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Protocol;

/// <summary>
/// Resource-bounded decoding for the small JSON object admitted on the correlation channel.
/// Transport code owns the HTTP status and response text. The carried rejection reason is
/// deliberately generic and never includes submitted content.
/// </summary>
public static class CorrelationPayloadDecoder
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters, which is
    /// what lets ParseObject reject malformed UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Comments and trailing commas are rejected outright. Nesting past 64 levels fails parsing,
    /// which also bounds the recursion in RejectDuplicateKeys.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 64,
    };
    private const int BadRequest = 400;
    private const int PayloadTooLarge = 413;

    public static ICorrelationPayload DecodePayload(ReadOnlySpan<byte> body, int maxBodyBytes = 8192)
    {
        // The document lives until this method returns. The lambda runs inside Readable before
        // that, and the decoded payload holds strings and numbers already read out of the
        // document.
        using var document = ParseObject(body, maxBodyBytes);
        return Readable<ICorrelationPayload>(() =>
        {
            var root = document.RootElement;
            // A missing or non-string schema yields null and falls through to the
            // unsupported-schema rejection.
            return SchemaOf(root) switch
            {
                "lansavio.correlation.v1"
                    or "lansavio.correlation.v2" => DecodeEnvelopeObject(root),
                "lansavio.correlation.summary.v1"
                    or "lansavio.correlation.summary.v2" => DecodeIntervalSummaryObject(root),
                _ => throw new CorrelationRejectedException("unsupported correlation schema", BadRequest),
            };
        });
    }

    private static T Readable<T>(Func<T> read)
    {
        // Scalar access reports a closed document as an InvalidOperationException whose
        // source is the JSON reader. Preserve the explicit protocol exceptions thrown by
        // validation below, while converting document-lifetime mistakes to a 400 response.
        try { return read(); }
        catch (InvalidOperationException error) when (error.Source?.StartsWith(
            "System.Text.Json", StringComparison.Ordinal) == true)
        {
            // The original exception travels as the inner exception while the reason stays
            // generic.
            throw new CorrelationRejectedException("invalid correlation envelope fields", BadRequest, error);
        }
    }

    /// <summary>Decodes one strict v1 or v2 envelope JSON object.</summary>
    public static CorrelationEnvelope DecodeEnvelope(ReadOnlySpan<byte> body, int maxBodyBytes = 8192)
    {
        using var document = ParseObject(body, maxBodyBytes);
        // Parses the same way as DecodePayload, but any schema other than the two envelope names
        // is rejected inside DecodeEnvelopeObject.
        return Readable(() => DecodeEnvelopeObject(document.RootElement));
    }

    private static JsonDocument ParseObject(ReadOnlySpan<byte> body, int maxBodyBytes)
    {
        // A maxBodyBytes outside 1..8192 fails in StrictInt before the body is examined, so
        // callers can lower the cap but never raise it.
        var maxBytes = (int)CorrelationConstants.StrictInt("max_body_bytes", maxBodyBytes, 1, 8192);
        // An empty body is reported as 413, the same as an oversized one.
        if (body.Length == 0 || body.Length > maxBytes)
            throw new CorrelationRejectedException("request body size is invalid", PayloadTooLarge);
        JsonDocument document;
        try
        {
            // Decoded only to validate the bytes; the resulting string is discarded.
            StrictUtf8.GetString(body);
            // JsonDocument.Parse takes memory rather than a span, so the body is copied into an
            // array.
            document = JsonDocument.Parse(body.ToArray(), DocumentOptions);
        }
        catch (Exception error) when (error is DecoderFallbackException
            or JsonException or ArgumentException)
        { throw new CorrelationRejectedException("invalid correlation JSON", BadRequest, error); }
        // Transfer the document to the caller, or dispose it on every rejected path.
        try
        {
            // Arrays and scalars at the root are rejected here, before any code enumerates
            // properties.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new CorrelationRejectedException("invalid correlation envelope fields", BadRequest);
            // JsonDocument accepts repeated property names, so duplicates are caught by hand.
            // Readable maps reader-lifetime errors during the walk to 400.
            Readable(() => { RejectDuplicateKeys(document.RootElement); return true; });
            return document;
        }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Walks the object and each nested object, but objects inside arrays are not visited. Names
    /// compare ordinally, so "a" and "A" are distinct keys.
    /// </summary>
    private static void RejectDuplicateKeys(JsonElement element)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
                throw new CorrelationRejectedException("invalid correlation JSON", BadRequest);
            if (property.Value.ValueKind == JsonValueKind.Object) RejectDuplicateKeys(property.Value);
        }
    }

    private static string? SchemaOf(JsonElement root)
    {
        return root.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.String
            ? schema.GetString() : null;
    }

    /// <summary>
    /// Collects names for exact set comparison; duplicates were already excluded by ParseObject.
    /// </summary>
    private static HashSet<string> FieldNames(JsonElement root)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject()) names.Add(property.Name);
        return names;
    }

    /// <summary>
    /// The field set is checked before any value is read, so a payload with a wrong field set is a
    /// 400 even if its values would also fail.
    /// </summary>
    private static CorrelationEnvelope DecodeEnvelopeObject(JsonElement root)
    {
        var schema = SchemaOf(root);
        var fieldNames = FieldNames(root);
        IReadOnlySet<string> expected;
        bool responseExempt;
        if (schema == "lansavio.correlation.v1")
        {
            expected = CorrelationConstants.WireFields;
            responseExempt = false;
        }
        else if (schema == "lansavio.correlation.v2")
        {
            expected = CorrelationConstants.WireFieldsV2;
            // Checked before GetProperty because GetProperty throws on a missing name; after this
            // check the field is known to exist. response_exempt must be the literal true, so
            // false is rejected rather than treated as v1.
            if (!fieldNames.SetEquals(expected))
                throw new CorrelationRejectedException("invalid correlation envelope fields", BadRequest);
            if (root.GetProperty("response_exempt").ValueKind != JsonValueKind.True)
                throw new CorrelationRejectedException("invalid correlation response exemption", BadRequest);
            responseExempt = true;
        }
        else
        {
            // For a schema that is neither name, a wrong field set reports a field error and a
            // matching field set reports the unsupported schema. The reason therefore reflects the
            // first thing that is wrong.
            if (!fieldNames.SetEquals(CorrelationConstants.WireFields)
                && !fieldNames.SetEquals(CorrelationConstants.WireFieldsV2))
                throw new CorrelationRejectedException("invalid correlation envelope fields", BadRequest);
            throw new CorrelationRejectedException("unsupported correlation schema", BadRequest);
        }
        // This is the field-set check for v1; for v2 it passes, because the same comparison
        // already succeeded.
        if (!fieldNames.SetEquals(expected))
            throw new CorrelationRejectedException("invalid correlation envelope fields", BadRequest);
        try
        {
            // Every GetProperty below succeeds because the field set matched. Type and range
            // failures surface as ArgumentException and become 422.
            return new(
                Text(root, "event_id"), Text(root, "sensor_id"), Number(root, "observed_at"),
                Text(root, "category"), Text(root, "severity"), Text(root, "summary"),
                NullableText(root, "source"), NullableText(root, "target"), responseExempt);
        }
        catch (ArgumentException error)
        { throw new CorrelationRejectedException("invalid correlation envelope values", 422, error); }
    }

    /// <summary>
    /// Follows the same two stages as the envelope reader: an exact field set or 400, then typed
    /// reads and constructor validation or 422.
    /// </summary>
    private static CorrelationIntervalSummary DecodeIntervalSummaryObject(JsonElement root)
    {
        var schema = SchemaOf(root);
        var fieldNames = FieldNames(root);
        IReadOnlySet<string> expected;
        bool responseExempt;
        if (schema == "lansavio.correlation.summary.v1")
        {
            expected = CorrelationConstants.SummaryWireFields;
            responseExempt = false;
        }
        else if (schema == "lansavio.correlation.summary.v2")
        {
            expected = CorrelationConstants.SummaryWireFieldsV2;
            if (!fieldNames.SetEquals(expected))
                throw new CorrelationRejectedException("invalid correlation summary fields", BadRequest);
            if (root.GetProperty("response_exempt").ValueKind != JsonValueKind.True)
                throw new CorrelationRejectedException("invalid correlation response exemption", BadRequest);
            responseExempt = true;
        }
        else
        {
            if (!fieldNames.SetEquals(CorrelationConstants.SummaryWireFields)
                && !fieldNames.SetEquals(CorrelationConstants.SummaryWireFieldsV2))
                throw new CorrelationRejectedException("invalid correlation summary fields", BadRequest);
            throw new CorrelationRejectedException("unsupported correlation schema", BadRequest);
        }
        if (!fieldNames.SetEquals(expected))
            throw new CorrelationRejectedException("invalid correlation summary fields", BadRequest);
        try
        {
            // Arguments follow the constructor's order. response_exempt is not read as a value;
            // only its presence and its true value were checked above.
            return new(
                Text(root, "summary_id"), Text(root, "sensor_id"),
                Number(root, "interval_start"), Number(root, "interval_end"),
                Text(root, "family"), Text(root, "service_route_hash"),
                Integer(root, "attempt_count"), Integer(root, "request_count"),
                Integer(root, "unique_source_count"),
                Boolean(root, "unique_source_count_capped"), Text(root, "source_sketch"),
                Integer(root, "sampled_count"), Integer(root, "dropped_count"),
                responseExempt);
        }
        catch (ArgumentException error)
        { throw new CorrelationRejectedException("invalid correlation summary values", 422, error); }
    }

    /// <summary>
    /// GetString on a String element does not return null, which is what the null-forgiving
    /// operator relies on.
    /// </summary>
    private static string Text(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        if (element.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"{name} must be text");
        return element.GetString()!;
    }

    /// <summary>
    /// JSON null means absent. Any string is passed on as given; no format check happens here.
    /// </summary>
    private static string? NullableText(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null => null,
            _ => throw new ArgumentException($"{name} must be an IP address or null"),
        };
    }

    private static double Number(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        // Accepts any JSON number, including fractional and exponent forms, as long as it reads as
        // a finite double.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var value)
            || !double.IsFinite(value))
            throw new ArgumentException($"{name} must be a finite number");
        return value;
    }

    private static long Integer(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        if (element.ValueKind != JsonValueKind.Number)
            throw new ArgumentException($"{name} must be an integer");
        // Works on the raw token, so 5.0 and 1e3, which are valid JSON numbers, are rejected as
        // non-integers. A value beyond the long range fails TryParse and is rejected the same way.
        var raw = element.GetRawText();
        if (raw.IndexOfAny(['.', 'e', 'E']) >= 0
            || !long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException($"{name} must be an integer");
        return value;
    }

    private static bool Boolean(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        // Only JSON true and false are accepted; strings such as "true", numbers and null throw.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new ArgumentException($"{name} must be boolean"),
        };
    }
}

/*
 * Checks the correlation wire format end to end. An envelope built from a detection is encoded to
 * canonical JSON bytes, decoded back and compared byte for byte. Hand-altered copies of the same
 * text must be refused with a numeric status. The file also covers sensor-id and numeric field
 * rules, interval summaries whose sketch must agree with their counts, and the canonical encoder's
 * key order, escaping and refusals.
 */
using System.Text;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;

namespace LansaVio.Tests;

public sealed class CorrelationTests
{
    /// <summary>
    /// Decodes the UTF-8 bytes of the text, requires a CorrelationRejectedException and returns its
    /// Status, so each refusal case below is judged by its code alone.
    /// </summary>
    private static int Refusal(string json) =>
        Assert.Throws<CorrelationRejectedException>(() => CorrelationPayloadDecoder.DecodeEnvelope(Encoding.UTF8.GetBytes(json))).Status;

    [Fact]
    public void EnvelopeRoundTripsAndTheDecoderRefusesEveryOtherShape()
    {
        // The summary carries a password= value and a newline, and the source is an IPv4-mapped
        // IPv6 address. The expected JSON below shows the value replaced by [REDACTED], the
        // newline turned into a space and the source reduced to plain 10.0.0.7.
        var detection = new Detection("auth.failure", Severity.High, "login failed password=hunter2\nagain", "::ffff:10.0.0.7",
            observedAt: "2026-01-02T03:04:05.250+00:00");
        var bytes = CorrelationEnvelope.FromDetection("sensor-a", detection, "192.0.2.1").ToBytes();
        var text = Encoding.UTF8.GetString(bytes);
        // The event id is not fixed in the literal checks; it is compared through the decoded
        // value instead.
        Assert.StartsWith("{\"category\":\"auth.failure\",\"event_id\":", text);
        // Keys are in ordinal order and observed_at is Unix seconds that keep the .250 fraction as
        // .25. There is no response_exempt key between observed_at and schema, so a false flag is
        // left out.
        Assert.Contains("\"observed_at\":1767323045.25,\"schema\":\"lansavio.correlation.v1\",\"sensor_id\":\"sensor-a\",\"severity\":\"high\",\"source\":\"10.0.0.7\",\"summary\":\"login failed password=[REDACTED] again\",\"target\":\"192.0.2.1\"}", text);
        var decoded = CorrelationPayloadDecoder.DecodeEnvelope(bytes);
        Assert.Equal((detection.EventId, "sensor-a", 1767323045.25, false), (decoded.EventId, decoded.SensorId, decoded.ObservedAt, decoded.ResponseExempt));
        // Re-encoding the decoded envelope must give the exact same bytes, so decoding loses
        // nothing and the encoding is deterministic.
        Assert.Equal(bytes, decoded.ToBytes());

        var exempt = CorrelationEnvelope.FromDetection("sensor-a", new Detection("host.x", Severity.Low, "s", responseExempt: true), null);
        // An exempt envelope goes through the general DecodePayload entry point and must come back
        // as a CorrelationEnvelope with the flag still set.
        Assert.True(((CorrelationEnvelope)CorrelationPayloadDecoder.DecodePayload(exempt.ToBytes())).ResponseExempt);

        // Drops the closing brace so each case can append a field and close the object again.
        var good = text[..^1];
        // These get status 400: an unknown key, response_exempt under v1, another schema version
        // with or without that key, and a second target key.
        Assert.Equal(400, Refusal(good + ",\"extra\":1}"));
        Assert.Equal(400, Refusal(good + ",\"response_exempt\":true}"));
        Assert.Equal(400, Refusal(good.Replace("correlation.v1", "correlation.v2") + ",\"response_exempt\":false}"));
        Assert.Equal(400, Refusal(good.Replace("correlation.v1", "correlation.v9") + "}"));
        Assert.Equal(400, Refusal(good + ",\"target\":null}"));
        // Text that parses but breaks a field rule gets 422: a sensor id starting with '-', a
        // capitalised severity, or an octet with a leading zero.
        Assert.Equal(422, Refusal(good.Replace("sensor-a", "-a") + "}"));
        Assert.Equal(422, Refusal(good.Replace("\"high\"", "\"High\"") + "}"));
        Assert.Equal(422, Refusal(good.Replace("10.0.0.7", "010.0.0.7") + "}"));
        // An empty body is refused with 413 rather than being parsed.
        Assert.Equal(413, Refusal(""));
    }

    [Fact]
    public void SensorIdsAndFieldsAreHeldToTheirRules()
    {
        // Mixed case, digits, '_', '.' and '-' pass, up to 128 characters. The loop below refuses
        // empty input, a leading '.', spaces, slashes, non-ASCII letters and 129 characters.
        Assert.Equal("Sensor_1.a-b", CorrelationConstants.SafeSensorIdPublic("Sensor_1.a-b"));
        Assert.Equal(new string('a', 128), CorrelationConstants.SafeSensorIdPublic(new string('a', 128)));
        foreach (var bad in new[] { "", ".a", "a b", "a/b", "ä", new string('a', 129) })
            Assert.Throws<ArgumentException>(() => CorrelationConstants.SafeSensorIdPublic(bad));
        // StrictInt accepts its upper bound inclusively (5 in 1..5) and throws one past it.
        // FiniteFloat refuses NaN whatever range is given.
        Assert.Equal(5, CorrelationConstants.StrictInt("n", 5, 1, 5));
        Assert.Throws<ArgumentException>(() => CorrelationConstants.StrictInt("n", 6, 1, 5));
        Assert.Throws<ArgumentException>(() => CorrelationConstants.FiniteFloat("x", double.NaN, 0, 1));

        // The interval summary's sketch must agree with its counts.
        string empty = new BoundedSourceSketch().Encoded, two = "03" + empty[2..], hash = new string('a', 64);
        // Replacing the first two characters of a fresh sketch with "03" makes OccupiedBits report
        // two occupied bits.
        Assert.Equal(2, BoundedSourceSketch.OccupiedBits(two));
        // With the count just before the false flag set to 2, the summary round-trips to an equal
        // value. Setting that count to 0 or 1 disagrees with the two occupied bits, so the
        // constructor throws.
        var summary = new CorrelationIntervalSummary(Guid.NewGuid().ToString(), "s", 0, 60, "http", hash, 5, 5, 2, false, two);
        Assert.Equal(summary, CorrelationPayloadDecoder.DecodePayload(summary.ToBytes()));
        Assert.Throws<ArgumentException>(() => new CorrelationIntervalSummary(Guid.NewGuid().ToString(), "s", 0, 60, "http", hash, 5, 5, 0, false, two));
        Assert.Throws<ArgumentException>(() => new CorrelationIntervalSummary(Guid.NewGuid().ToString(), "s", 0, 60, "http", hash, 5, 5, 1, false, two));
        // A two-character sketch is refused rather than counted, so the encoded length is checked
        // as well as the bits.
        Assert.Throws<ArgumentException>(() => BoundedSourceSketch.OccupiedBits("03"));
    }

    [Fact]
    public void CanonicalJsonIsSortedCompactAndStrict()
    {
        // Keys are given out of order and cover string escapes, null, a long, a bool and a small
        // double.
        var value = new Dictionary<string, object?> { ["b"] = 1.0, ["a"] = "q\"\\\u0001é", ["c"] = null, ["d"] = 7L, ["e"] = true, ["f"] = 1e-5 };
        // Keys come out sorted. Quote, backslash and U+0001 are escaped while é stays raw UTF-8,
        // 1.0 keeps its decimal point, and 1e-5 is written 1e-05.
        Assert.Equal("{\"a\":\"q\\\"\\\\\\u0001é\",\"b\":1.0,\"c\":null,\"d\":7,\"e\":true,\"f\":1e-05}",
            Encoding.UTF8.GetString(CanonicalJson.Encode(value)));
        // A lone surrogate, infinity and an object of no supported type each throw instead of
        // producing JSON. ThrowsAny lets the surrogate case throw a subclass of ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => CanonicalJson.Encode(new Dictionary<string, object?> { ["a"] = "\ud800" }));
        Assert.Throws<ArgumentException>(() => CanonicalJson.Encode(new Dictionary<string, object?> { ["a"] = double.PositiveInfinity }));
        Assert.Throws<ArgumentException>(() => CanonicalJson.Encode(new Dictionary<string, object?> { ["a"] = new object() }));
    }
}

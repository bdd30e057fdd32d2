using LansaVio.Core.Model;

namespace LansaVio.Core.Protocol;

// HELPER-FILL: members declared for the build; bodies marked NotImplementedException are to be written.
/// <summary>One detection as sensors exchange it.</summary>
public sealed class CorrelationEnvelope : ICorrelationPayload
{
    public CorrelationEnvelope(string eventId, string sensorId, double observedAt, string category, string severity, string summary, string? source, string? target, bool responseExempt) => throw new NotImplementedException();
    public string EventId { get; } = "";
    public string SensorId { get; } = "";
    public double ObservedAt { get; }
    public string Category { get; } = "";
    public bool ResponseExempt { get; }
    public static CorrelationEnvelope FromDetection(string sensorId, Detection detection, string? hostIp) => throw new NotImplementedException();
    public IReadOnlyDictionary<string, object> AsDictionary() => throw new NotImplementedException();
    public byte[] ToBytes() => throw new NotImplementedException();
}

using System.Collections.Generic;
using System.Text.Json;

namespace LansaVio.Core.Protocol;

/// <summary>A signed correlation body exchanged between sensors.</summary>
public interface ICorrelationPayload
{
    /// <summary>
    /// Identifies the sending sensor.
    /// </summary>
    string SensorId { get; }
    bool ResponseExempt { get; }
    IReadOnlyDictionary<string, object> AsDictionary();
    byte[] ToBytes();
}

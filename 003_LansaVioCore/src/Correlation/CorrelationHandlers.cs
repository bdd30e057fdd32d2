namespace LansaVio.Core.Correlation;

/// <summary>Receives one threat-list body from a peer sensor.</summary>
public delegate int ThreatListHandler(string name, byte[] body, string peerSensorId);

/// <summary>Called after a correlation payload has been accepted.</summary>
public delegate void CorrelationAcceptedHandler(LansaVio.Core.Protocol.ICorrelationPayload payload, string userAgent);

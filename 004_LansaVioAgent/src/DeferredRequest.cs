namespace LansaVio.Agent;

/// <summary>
/// A request this agent parked because it could not take it any further at the moment, kept with the
/// sensor and server it belongs to, the pending file, and the configuration that goes with it.
/// </summary>
public sealed record DeferredRequest(
    string SensorId,
    Uri Server,
    string PendingFile,
    string Configuration,
    bool ConfigurationWritten);

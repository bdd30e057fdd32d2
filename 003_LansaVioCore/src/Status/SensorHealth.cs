using System.Text.Json;

namespace LansaVio.Core.Status;

/// <summary>
/// One sensor computer's health, in words an operator is meant to read.
/// </summary>
/// <param name="Level">Whether the security sensor is shown as protecting.</param>
/// <param name="Summary">The single ready sentence for a tray tooltip tail or a
/// window field.</param>
/// <param name="Lines">The ready lines, most actionable first, for a scrollable
/// view and the command-line report.</param>
public sealed record SensorHealth(HealthLevel Level, string Summary, IReadOnlyList<string> Lines);

/// <summary>
/// A single finding line from the public status file, with the UTC timestamp
/// the agent wrote it under.
/// </summary>
public sealed record PublicFinding(DateTimeOffset Utc, string Severity, string Summary);

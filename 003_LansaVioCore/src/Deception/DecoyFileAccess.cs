namespace LansaVio.Core.Deception;

using LansaVio.Core.Model;

/// <summary>One recorded touch on a watched decoy file.</summary>
public readonly record struct DecoyFileAccess(DateTimeOffset At, string Path, string? Program, string? User, long ProcessId, bool Changed);

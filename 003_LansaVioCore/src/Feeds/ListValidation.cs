namespace LansaVio.Core.Feeds;

/// <summary>What parsing one list text found: its lines, the entries taken and the lines refused.</summary>
public sealed record ListValidation(int Lines, int Accepted, int Invalid);

namespace LansaVio.Core.Feeds;

/// <summary>What parsing one list text found: its entry lines (comment and blank lines are not
/// counted), the entries taken and the lines refused.</summary>
public sealed record ListValidation(int Lines, int Accepted, int Invalid);

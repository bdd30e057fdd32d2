namespace LansaVio.Core.Upgrade;

/// <summary>One folder of an old Aegis install and where LansaVio keeps it.</summary>
public sealed record FolderMove(string From, string To);

/// <summary>What the upgrade did, step by step, and whether an Aegis install was found.</summary>
public sealed record UpgradeResult(IReadOnlyList<string> Steps, bool FoundAegis);

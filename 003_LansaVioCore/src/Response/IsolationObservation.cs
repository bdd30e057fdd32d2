namespace LansaVio.Core.Response;

/// <summary>One firewall rule as it is in the computer today.</summary>
public sealed record ObservedRule(string Name, bool Enabled, string Direction, string Action,
                                  string Profile, string Description, string? Program);

/// <summary>One firewall profile and whether it allows local rules to apply; a GPO that forbids them makes a working rule do nothing while 'enabled' stays true.</summary>
public sealed record ObservedProfile(string Name, bool Enabled, bool AllowsLocalRules);

/// <summary>What the computer looks like to isolation: every firewall rule and profile.</summary>
public sealed record IsolationObservation(IReadOnlyList<ObservedRule> Rules, IReadOnlyList<ObservedProfile> Profiles);

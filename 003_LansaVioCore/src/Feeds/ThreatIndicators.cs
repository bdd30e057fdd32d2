namespace LansaVio.Core.Feeds;

// HELPER-FILL: members declared for the build; bodies marked NotImplementedException are to be written.
/// <summary>The networks and domains of threat lists, matched against addresses and names.</summary>
public sealed class ThreatIndicators
{
    public static ThreatIndicators Empty { get; } = new();
    public int NetworkCount => throw new NotImplementedException();
    public int DomainCount => throw new NotImplementedException();
    public ListValidation Add(string label, string text) => throw new NotImplementedException();
    public string? MatchAddress(string address) => throw new NotImplementedException();
    public string? MatchDomain(string name) => throw new NotImplementedException();
}

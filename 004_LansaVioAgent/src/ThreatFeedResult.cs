using LansaVio.Core.Feeds;

namespace LansaVio.Agent;

/// <summary>What became of one public threat list the server relayed (<see cref="ThreatFeeds.ApplyServer"/>).</summary>
public abstract record ThreatFeedResult
{
    private ThreatFeedResult()
    {
    }

    /// <summary>The list is in force at this version.</summary>
    public sealed record Applied(ThreatListTier Kind, string Version) : ThreatFeedResult;

    /// <summary>The list was refused; the copy held before stays.</summary>
    public sealed record Rejected(string Reason) : ThreatFeedResult;
}

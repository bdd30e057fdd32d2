using LansaVio.Core.Response;

namespace LansaVio.Core.Feeds;

/// <summary>One network of the server's address list, why it is listed, until when, and whether it is forced.</summary>
public sealed record ServerAddressEntry(string Network, string Reason, DateTimeOffset? ExpiresUtc, bool Forced)
{
    /// <summary>True when the entry names one address rather than a wider network.</summary>
    public bool IsSingleAddress =>
        IpNetwork.TryParse(Network, out var network) && network.Prefix == (network.Family == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32);

    public bool ExpiredAt(DateTimeOffset now) => ExpiresUtc is { } expires && expires <= now;
}

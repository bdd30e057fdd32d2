namespace LansaVio.Core.Feeds;

/// <summary>The server's address list for the fleet: its version, when it was made, its entries.</summary>
public sealed record ServerAddressDocument(long Version, DateTimeOffset GeneratedUtc, IReadOnlyList<ServerAddressEntry> Entries)
{
    public string? ListId { get; init; }
}

namespace LansaVio.Core.Licensing;

/// <summary>
/// What a license grants. Deliberately neutral about how it is enforced or
/// transported: the host decides.
/// </summary>
public sealed record License(
    string Id,
    string Customer,
    string Edition,
    int Hosts,
    IReadOnlyList<string> Features,
    DateTimeOffset Issued,
    DateTimeOffset Expires);

namespace LansaVio.Core.Response;

/// <summary>
/// The outcome of a block, unblock or preflight decision: whether it was carried out, a short
/// code and the reason in words, with the address, direction and expiry it concerns.
/// </summary>
public sealed record ResponseDecision(bool Executed, string Code, string Reason)
{
    public string? Address { get; init; }
    public string? Direction { get; init; }
    public DateTimeOffset? Expires { get; init; }
}

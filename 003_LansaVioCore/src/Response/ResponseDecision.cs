namespace LansaVio.Core.Response;

/// <summary>
/// The outcome of a block, unblock or preflight decision: whether it was allowed, whether it
/// reached the firewall, a short code and the reason in words, with the address, direction and
/// expiry it concerns.
/// </summary>
/// <param name="Allowed">The engine went ahead: a block, extension, dry run or unblock. A
/// refusal is false.</param>
public sealed record ResponseDecision(bool Allowed, string Code, string Reason)
{
    /// <summary>The firewall was changed by this decision. A dry run, a block already in force
    /// and a refusal are not.</summary>
    public bool Executed { get; init; }

    public string? Address { get; init; }
    public string? Direction { get; init; }
    public DateTimeOffset? Expires { get; init; }
}

namespace LansaVio.Core.Response;

/// <summary>
/// A block the owner sets at an address, for how long and in which direction.
/// </summary>
/// <param name="Address">The address to block.</param>
/// <param name="Reason">Why.</param>
/// <param name="Duration">How long the block lasts.</param>
/// <param name="Direction">
/// <see cref="In" /> refuses what the address sends, <see cref="Out" /> refuses what it is
/// sent, and <see cref="Both" /> refuses both.
/// </param>
public sealed record BlockRequest(string Address, string Reason, TimeSpan Duration, string Direction)
{
    /// <summary>The address only sends: incoming connections from it are refused.</summary>
    public const string In = "in";

    /// <summary>Only receives: this endpoint refuses to connect to it.</summary>
    public const string Out = "out";

    /// <summary>Both — the whole address, in and out.</summary>
    public const string Both = "both";

    /// <summary>The finding category that describes this block.</summary>
    public string? Category { get; init; }

    /// <summary>The direction a block stated by two different reasons has: one that covers both.</summary>
    /// <param name="first">An existing direction.</param>
    /// <param name="second">Another one.</param>
    public static string Merge(string first, string second) =>
        first == second ? first : Both;

    /// <summary>Whether a block in <paramref name="outer" /> already refuses <paramref name="inner" />.</summary>
    /// <param name="outer">The existing direction.</param>
    /// <param name="inner">The direction asked for.</param>
    public static bool Covers(string outer, string inner) => outer == Both || outer == inner;
}

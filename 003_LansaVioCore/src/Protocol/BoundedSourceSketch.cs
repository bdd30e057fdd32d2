using System.Numerics;

namespace LansaVio.Core.Protocol;

/// <summary>A fixed-size bitmap of the distinct sources seen in an interval.</summary>
public sealed class BoundedSourceSketch
{
    /// <summary>The bitmap's size in bits; on the wire it is this many bits in lower-case hex.</summary>
    internal const int Bits = 1024;

    private readonly byte[] bitmap = new byte[Bits / 8];

    /// <summary>The number of set bits in an encoded sketch, which must match the source_sketch pattern.</summary>
    public static int OccupiedBits(string encoded)
    {
        if (encoded is null || !CorrelationConstants.SourceSketch.IsMatch(encoded))
            throw new ArgumentException("source_sketch must be a protected fixed-size bitmap");
        var occupied = 0;
        foreach (var value in Convert.FromHexString(encoded))
            occupied += BitOperations.PopCount(value);
        return occupied;
    }

    /// <summary>The distinct sources the bitmap holds: one set bit each.</summary>
    public long UniqueSourceCount => OccupiedBits(Encoded);

    /// <summary>
    /// True once every bit is set: more sources may lie behind a full bitmap than it can tell apart, so the count is
    /// a lower bound.
    /// </summary>
    public bool UniqueSourceCountCapped => UniqueSourceCount >= Bits;

    /// <summary>The bitmap as the wire carries it.</summary>
    public string Encoded => Convert.ToHexStringLower(bitmap);
}

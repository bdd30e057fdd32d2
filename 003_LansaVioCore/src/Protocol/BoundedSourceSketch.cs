namespace LansaVio.Core.Protocol;

// HELPER-FILL: members declared for the build; bodies marked NotImplementedException are to be written.
/// <summary>A fixed-size bitmap of the distinct sources seen in an interval.</summary>
public sealed class BoundedSourceSketch
{
    public static int OccupiedBits(string encoded) => throw new NotImplementedException();
    public long UniqueSourceCount => throw new NotImplementedException();
    public bool UniqueSourceCountCapped => throw new NotImplementedException();
    public string Encoded => throw new NotImplementedException();
}

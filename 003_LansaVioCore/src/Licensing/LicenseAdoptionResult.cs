namespace LansaVio.Core.Licensing;

/// <summary>What became of a licence the server sent, and why.</summary>
public sealed record class LicenseAdoptionResult(LicenseAdoption Outcome, string Detail)
{
    /// <summary>The log's name for the outcome.</summary>
    public string Wire => Outcome switch
    {
        LicenseAdoption.NotOffered => "not_offered",
        LicenseAdoption.Saved => "saved",
        LicenseAdoption.NotNewer => "not_newer",
        _ => "refused",
    };

    /// <summary>
    /// The <see cref="Wire"/> tag, then the detail.
    /// </summary>
    public override string ToString() => $"{Wire}: {Detail}";
}

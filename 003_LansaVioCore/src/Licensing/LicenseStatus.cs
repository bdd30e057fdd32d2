using System.Globalization;

namespace LansaVio.Core.Licensing;

/// <summary>
/// What is actually enforced: the verdict plus, when there is a licence at all,
/// what it grants and how much longer it is in force.
/// </summary>
public sealed record class LicenseStatus(LicenseState State, License? License, string Detail)
{
    /// <summary>
    /// Whether there is a licence that is valid or within its grace period.
    /// </summary>
    public bool Usable => State is LicenseState.Valid or LicenseState.Grace && License is not null;

    /// <summary>Whether a usable licence names a capability. Only meaningful once <see cref="Usable"/>.</summary>
    public bool Allows(string feature)
    {
        // A null name is refused even when no licence is usable, so a caller's bug surfaces before
        // the verdict hides it.
        ArgumentNullException.ThrowIfNull(feature);
        // The null-forgiving operator holds because Usable already proved the licence present;
        // names match case-sensitively, so "Server" does not grant "server".
        return Usable && License!.Features.Contains(feature, StringComparer.Ordinal);
    }

    /// <summary>The state named the way it travels: in a status document and on a log line.</summary>
    public static string Wire(LicenseState state) => state switch
    {
        LicenseState.Valid => "valid",
        LicenseState.Grace => "grace",
        LicenseState.Expired => "expired",
        LicenseState.Invalid => "invalid",
        LicenseState.Missing => "missing",
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };

    /// <summary>
    /// The licence fields a status document carries: the verdict first, then just enough to
    /// recognise the licence -- never the raw blob.
    /// </summary>
    public IReadOnlyDictionary<string, object?> StatusFields() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["state"] = Wire(State),
        ["detail"] = Detail,
        ["license_id"] = License?.Id,
        ["customer"] = License?.Customer,
        ["edition"] = License?.Edition,
        ["hosts"] = License?.Hosts,
        ["features"] = License?.Features.ToArray(),
        ["issued_utc"] = License is null ? null : LicenseFormat.FormatTime(License.Issued),
        ["expires_utc"] = License is null ? null : LicenseFormat.FormatTime(License.Expires),
    };

    // Spell a verdict as its tag, then its detail.
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Wire(State)}: {Detail}");
}

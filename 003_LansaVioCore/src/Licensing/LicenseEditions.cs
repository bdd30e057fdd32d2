using System.Collections.ObjectModel;

namespace LansaVio.Core.Licensing;

/// <summary>
/// The editions and the capabilities each bundles when its licence does not name its own.
/// </summary>
public static class LicenseEditions
{
    /// <summary>The standard edition.</summary>
    public const string Standard = "standard";

    /// <summary>The professional edition.</summary>
    public const string Professional = "professional";

    /// <summary>A trial.</summary>
    public const string Evaluation = "evaluation";

    /// <summary>The lite edition.</summary>
    public const string Lite = "lite";

    /// <summary>
    /// What each edition bundles when its licence names no features of its own.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> DefaultFeatures { get; } =
        new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
            {
                [Standard] = Array.AsReadOnly(new[] { LicenseFeatures.Server, LicenseFeatures.AlertsWebhook }),
                [Professional] = Array.AsReadOnly(new[] { LicenseFeatures.Server, LicenseFeatures.AlertsWebhook, LicenseFeatures.AlertsSms, LicenseFeatures.Response }),
                [Evaluation] = Array.AsReadOnly(LicenseFeatures.All.ToArray()),
            });

    /// <summary>How an edition is shown to a person. An unknown name is shown as it stands.</summary>
    public static string DisplayName(string edition)
    {
        // Lite has no entry in DefaultFeatures, so a lite licence that names no features of its
        // own gets none from here.
        ArgumentNullException.ThrowIfNull(edition);
        // Matching is ordinal on the constants, so "Standard" with a capital is not recognised and
        // is shown as it stands.
        return edition switch
        {
            Evaluation => "Evaluation",
            Standard => "Standard",
            Professional => "Professional",
            Lite => "LITE",
            _ => edition,
        };
    }
}

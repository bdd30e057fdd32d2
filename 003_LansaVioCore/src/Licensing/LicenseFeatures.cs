namespace LansaVio.Core.Licensing;

/// <summary>
/// The capability names a licence can grant.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>Active response.</summary>
    public const string Response = "response";
    /// <summary>Running as a server.</summary>
    public const string Server = "server";
    /// <summary>SMS alerts.</summary>
    public const string AlertsSms = "alerts.sms";
    /// <summary>Webhook alerts.</summary>
    public const string AlertsWebhook = "alerts.webhook";

    /// <summary>Every capability this build knows.</summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[]
    {
        Response,
        Server,
        AlertsSms,
        AlertsWebhook,
    });
}

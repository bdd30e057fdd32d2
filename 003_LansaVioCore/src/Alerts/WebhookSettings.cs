namespace LansaVio.Core.Alerts;

/// Settings for one webhook notification channel. The target and any secret it carries are
/// security-equivalent, so they live only in the root-owned configuration file: never in the
/// reloadable overlay, client settings, the detection log, diagnostics, or any ordinary
/// notification body.
///
/// Webhook is the generic channel for operators whose receiver or pipeline is not one of the
/// listed providers. It has no built-in destination: the operator supplies it, and that choice is
/// the operator's estate-boundary decision, exactly as with SMTP.
public sealed record WebhookSettings(
    /// Destination, ordinarily an https:// URL.
    Uri Url,
    /// Slack, Teams, Discord, Telegram, ntfy, Pushover, or json.
    string Format = WebhookSettings.Slack,
    /// Optional HTTP header naming the destination's shared secret, with the value read from a
    /// credentials file. The value never appears in the URL.
    string? HeaderName = null,
    string? HeaderFile = null,
    /// Text placed before the header's value. Empty means the value is sent alone.
    string? HeaderPrefix = null)
{
    /// <summary>
    /// Format values are lower-case wire strings and must match the entries in Formats.
    /// </summary>
    public const string Slack = "slack";
    public const string Teams = "teams";
    public const string Json = "json";
    public const string Discord = "discord";
    public const string Telegram = "telegram";
    public const string Ntfy = "ntfy";
    public const string Pushover = "pushover";

    /// ntfy only: the topic, when the server URL names the server and not the topic.
    public string? Topic { get; init; }

    /// Telegram only.
    public string? ChatId { get; init; }

    /// A file holding the provider's credentials, for providers whose every value is a secret.
    public string? CredentialsFile { get; init; }

    /// Everything accepted as a provider value.
    public static IReadOnlyList<string> Formats { get; } = new[] { Slack, Teams, Discord, Telegram, Ntfy, Pushover, Json };
}

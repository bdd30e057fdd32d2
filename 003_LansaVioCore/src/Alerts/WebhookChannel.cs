using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LansaVio.Core.Alerts;

/// <summary>The webhook channel — seven body formats and ONE resilience contract.
///
/// A SHARED <see cref="HttpClient"/> (connections survive between sends,
/// bounded lifetime so DNS is honoured, 10-second connect timeout, 30 seconds
/// in all), redirects disabled (a token never leaves the declared host),
/// and a timeout that reports as a CLASS rather than a message.
///
/// Why a shared client and not one per channel: every channel shares the
/// sockets and the pool, so three webhooks cost no more to hold than one.</summary>
public sealed class WebhookChannel : IAlertChannel
{
    /// <summary>
    /// Versioned tag written as the first field of the generic JSON body, so a receiver can reject
    /// a shape it does not understand.
    /// </summary>
    public const string Schema = "lansavio.alert.v1";

    /// <summary>
    /// Per-format text budgets in characters, each passed to AlertText.Chat; the native formats use
    /// them, the generic JSON body is never clipped.
    /// </summary>
    private const int ChatLimit = 3500;
    private const int DiscordLimit = 1900;
    private const int TelegramLimit = 4000;
    private const int NtfyLimit = 3500;
    private const int PushoverLimit = 1000;

    /// <summary>
    /// Built once per process; every channel made with the two-argument constructor shares this
    /// pool.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // Overall cap per send, including the wait for response headers; when it fires it surfaces
        // as a TaskCanceledException that SendAsync reports as TIMEOUT.
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly WebhookSettings settings;
    private readonly HttpClient client;

    public WebhookChannel(string name, WebhookSettings settings) : this(name, settings, SharedClient)
    {
    }

    /// <summary>
    /// The client is injectable; this constructor neither copies nor disposes it, so the caller
    /// keeps ownership.
    /// </summary>
    public WebhookChannel(string name, WebhookSettings settings, HttpClient client)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(client);

        Name = name;
        this.settings = settings;
        this.client = client;
    }

    public string Name { get; }

    /// <summary>One send: one attempt, classified as sent, retry or failed.</summary>
    public async Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Read per send, not cached: an operator who rotates the secret
        // must not have to restart the agent. Generic text
        // only -- never the path or OS reason.
        string? headerValue = null;
        // Both a header name and a file are required; with only one set, the request goes out
        // without the extra header.
        if (settings.HeaderName is not null && settings.HeaderFile is not null)
        {
            try
            {
                // Trim drops a trailing newline an editor may leave in the secret file; the prefix
                // itself is not trimmed.
                headerValue = settings.HeaderPrefix + (await File.ReadAllTextAsync(settings.HeaderFile, token).ConfigureAwait(false)).Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return AlertResult.Failed("HEADER_FILE");
            }

            // Rejects an empty secret (only the prefix remains), a value over 8192 characters, and
            // any control character that could split the header.
            if (headerValue.Length == settings.HeaderPrefix.Length || headerValue.Length > 8192 || headerValue.Any(char.IsControl))
            {
                return AlertResult.Failed("HEADER_FILE");
            }
        }

        PushoverCredentials? pushoverCredentials = null;
        // Pushover credentials are also re-read on every send, and a missing or malformed file
        // fails the alert outright rather than retrying.
        if (settings.Format == "pushover")
        {
            pushoverCredentials = await PushoverCredentials.ReadAsync(settings.CredentialsFile!, token).ConfigureAwait(false);
            if (pushoverCredentials is null)
            {
                return AlertResult.Failed("CREDENTIALS_FILE");
            }
        }

        // The whole body is built in memory before sending; a format that lacks its chat_id or
        // topic throws here instead of returning a result.
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.Url) { Content = new ByteArrayContent(Payload(message, settings, pushoverCredentials)) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // TryAddWithoutValidation returns false for a name that cannot be a request header, which
        // is treated as a configuration failure.
        if (headerValue is not null && !request.Headers.TryAddWithoutValidation(settings.HeaderName!, headerValue))
        {
            return AlertResult.Failed("HEADER_FILE");
        }

        if (settings.Format == "json")
        {
            // The receiver can dedupe on this, so a retry is never a duplicate.
            request.Headers.TryAddWithoutValidation("Idempotency-Key", message.Key);
        }

        try
        {
            // ResponseHeadersRead: only the status code is used, so the response body is never
            // buffered.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            var reason = "HTTP_" + code.ToString(CultureInfo.InvariantCulture);
            if (code is >= 200 and < 300)
            {
                return AlertResult.Sent();
            }

            // 429 and 5xx are the provider saying "not now": retry. Every
            // other 4xx is a configuration error no number of retries fixes.
            return code == 429 || code >= 500 ? AlertResult.Retry(reason) : AlertResult.Failed(reason);
        }
        catch (HttpRequestException ex)
        {
            // Name resolution, connection refused, TLS failure: the webhook
            // host itself is unreachable — exactly what a WAN outage looks
            // like, so the alert is kept for a retry.
            var reason = ex.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "NAME_NOT_FOUND",
                HttpRequestError.SecureConnectionError => "TLS",
                _ => "CONNECTION",
            };
            return AlertResult.Retry(reason);
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for can only be the client timeout; a real
            // cancellation propagates instead.
            return AlertResult.Retry("TIMEOUT");
        }
    }

    /// <summary>Compatibility overload: builds a body from the format alone, without Pushover credentials.</summary>
    public static byte[] Payload(AlertMessage message, string format) => Payload(message, new WebhookSettings(new Uri("https://localhost/"), format, null, null, ""), null);

    /// <summary>Builds the exact body for a native format or the versioned generic JSON format.</summary>
    public static byte[] Payload(AlertMessage message, WebhookSettings settings, PushoverCredentials? pushover)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(settings);
        var format = settings.Format;
        using var stream = new MemoryStream();
        // The writer must be disposed, flushing it, before the stream is read below.
        using (var writer = new Utf8JsonWriter(stream))
        {
            switch (format)
            {
                case "slack":
                    writer.WriteStartObject();
                    // Slack mrkdwn: "<" and ">" are link syntax, "&" an entity.
                    writer.WriteString("text", AlertText.SlackEscape(AlertText.Chat(message, "\n", ChatLimit)));
                    writer.WriteEndObject();
                    break;

                case "teams":
                    writer.WriteStartObject();
                    writer.WriteString("text", AlertText.MarkdownEscape(AlertText.Chat(message, "\n\n", ChatLimit), true));
                    writer.WriteEndObject();
                    break;

                case "discord":
                    writer.WriteStartObject();
                    writer.WriteString("content", AlertText.MarkdownEscape(AlertText.Chat(message, "\n", DiscordLimit), false));
                    // No @everyone/@here ever: an alert must not be
                    // able to page a channel — nor be weaponised as one.
                    writer.WriteStartObject("allowed_mentions");
                    writer.WriteStartArray("parse");
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                    break;

                case "telegram":
                    writer.WriteStartObject();
                    // Unlike Pushover, a missing chat_id or topic is only caught at body-building
                    // time.
                    writer.WriteString("chat_id", settings.ChatId ?? throw new ArgumentException("telegram needs chat_id"));
                    writer.WriteString("text", AlertText.Chat(message, "\n", TelegramLimit));
                    writer.WriteBoolean("disable_web_page_preview", true);
                    writer.WriteEndObject();
                    break;

                case "ntfy":
                    writer.WriteStartObject();
                    writer.WriteString("topic", settings.Topic ?? throw new ArgumentException("ntfy needs topic"));
                    writer.WriteString("title", AlertText.Clip(AlertText.OneLine("LansaVio " + AlertText.Line(message)), 250));
                    writer.WriteString("message", AlertText.Chat(message, "\n", NtfyLimit));
                    writer.WriteNumber("priority", NtfyPriority(message.Severity));
                    writer.WriteStartArray("tags");
                    writer.WriteStringValue(message.Severity >= Model.Severity.High ? "rotating_light" : "shield");
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    break;

                case "pushover":
                    if (pushover is null)
                    {
                        throw new ArgumentException("pushover needs its credentials", nameof(pushover));
                    }
                    writer.WriteStartObject();
                    writer.WriteString("token", pushover.Token);
                    writer.WriteString("user", pushover.User);
                    writer.WriteString("title", AlertText.Clip(AlertText.OneLine("LansaVio " + AlertText.Line(message)), 250));
                    writer.WriteString("message", AlertText.Chat(message, "\n", PushoverLimit));
                    // Pushover scale: Critical 1, High 0, everything else -1 (quiet).
                    writer.WriteNumber("priority", message.Severity switch { Model.Severity.High => 0, Model.Severity.Critical => 1, _ => -1 });
                    writer.WriteEndObject();
                    break;

                case "json":
                    Write(writer, message, Schema);
                    break;

                default:
                    throw new ArgumentException("unknown webhook format " + format, nameof(format));
            }
        }
        return stream.ToArray();
    }

    /// <summary>Our severity scale onto ntfy's five: critical pops a banner,
    /// info arrives silently.</summary>
    public static int NtfyPriority(Model.Severity severity) => severity switch
    {
        Model.Severity.Critical => 5,
        Model.Severity.High => 4,
        Model.Severity.Medium => 3,
        Model.Severity.Low => 2,
        _ => 1,
    };

    /// <summary>
    /// Nested parts are written with a null schema, so only the top-level object carries the schema
    /// field.
    /// </summary>
    private static void Write(Utf8JsonWriter writer, AlertMessage message, string? schema)
    {
        writer.WriteStartObject();
        if (schema is not null)
        {
            writer.WriteString("schema", schema);
        }
        writer.WriteString("kind", message.Kind);
        writer.WriteString("severity", Model.SeverityNames.ToWire(message.Severity));
        writer.WriteString("title", message.Title);
        writer.WriteString("body", message.Body);
        writer.WriteString("host", message.Host);
        // Fixed millisecond UTC form, e.g. 2024-01-02T03:04:05.678Z, independent of the host
        // culture.
        writer.WriteString("at", message.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        writer.WriteString("key", message.Key);
        // One level of recursion per combined message; each part is written in the same shape
        // without a schema.
        if (message.IsCombined)
        {
            writer.WriteStartArray("parts");
            foreach (var part in message.Parts)
            {
                Write(writer, part, null);
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}

/// <summary>The current Pushover Application API credentials, from their protected credential file.</summary>
public sealed record PushoverCredentials(string Token, string User)
{
    /// <summary>
    /// Applied after trimming; 20 to 40 ASCII letters or digits, anything else including an empty
    /// string fails.
    /// </summary>
    private static readonly Regex Key = new("^[A-Za-z0-9]{20,40}$", RegexOptions.CultureInvariant);

    public static async Task<PushoverCredentials?> ReadAsync(string path, CancellationToken token)
    {
        // A missing or unreadable file yields null, which SendAsync reports as CREDENTIALS_FILE.
        try { return Parse(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Two string fields, each 20 to 40 letters or digits once trimmed. Unknown credential fields are ignored.</summary>
    public static PushoverCredentials? Parse(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Both fields must be present and strings; a number or null in either rejects the
            // whole file.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("token", out var tokenElement) || !root.TryGetProperty("user", out var userElement) || tokenElement.ValueKind != JsonValueKind.String || userElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var token = tokenElement.GetString()!.Trim();
            var user = userElement.GetString()!.Trim();
            return Key.IsMatch(token) && Key.IsMatch(user) ? new PushoverCredentials(token, user) : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

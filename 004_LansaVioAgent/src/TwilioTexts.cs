/*
 * Sends one text to a fixed number through Twilio's messages endpoint. Each SendAsync rereads the
 * credentials JSON and validates the SID, token and sender. It then posts a form-encoded
 * To/From/Body with basic auth and maps the outcome to "sent", "retry" or "failed:" plus a reason.
 * Nothing changes after construction, and instances share one HttpClient unless a caller supplies
 * its own.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace LansaVio.Agent;

/// <summary>
/// The text-message side: Twilio credentials read from a JSON file, and
/// the account's own messages endpoint, nothing else — no SDK, no
/// library, one POST.
/// </summary>
public sealed class TwilioTexts : ServerWatch.ITexts
{
    /// <summary>
    /// "AC" followed by exactly 32 hex digits, so the SID can be placed in the URL path as it
    /// stands.
    /// </summary>
    private static readonly Regex AccountSid = new(
        "^AC[0-9a-fA-F]{32}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A plus sign, a nonzero first digit, then 8 to 15 digits in all; +17195550100 has 11 digits
    /// and matches.
    /// </summary>
    private static readonly Regex Phone = new(
        "^\\+[1-9][0-9]{7,14}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The one connection all texts share: a per-text client would open
    /// and close a connection every time.
    /// </summary>
    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly string credentialsPath;
    private readonly string to;
    private readonly HttpClient client;
    /// <summary>
    /// Null means the public Twilio host, chosen when the endpoint is built.
    /// </summary>
    private readonly Uri? apiBase;

    public TwilioTexts(string credentialsPath, string to)
        : this(credentialsPath, to, SharedClient, apiBase: null)
    {
    }

    /// <summary>For tests: a given client and API base.</summary>
    public TwilioTexts(string credentialsPath, string to, HttpClient client, Uri? apiBase)
    {
        ArgumentNullException.ThrowIfNull(credentialsPath);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(client);

        // The destination is checked once here; the sender comes from the file and is checked on
        // every send instead.
        if (!Phone.IsMatch(to))
            throw new ArgumentException(
                "the text number must be in international form, like +17195550100",
                nameof(to));

        this.credentialsPath = credentialsPath;
        this.to = to;
        this.client = client;
        this.apiBase = apiBase;
    }

    public async Task<string> SendAsync(string body, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(body);

        string accountSid;
        string authToken;
        string from;
        try
        {
            // The file is read on every send, so edits take effect without a restart; any read or
            // parse failure returns failed:CREDENTIALS instead of throwing.
            byte[] raw = await File.ReadAllBytesAsync(this.credentialsPath, token)
                .ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(raw);
            // A missing key throws KeyNotFoundException and a non-object root throws
            // InvalidOperationException, both caught below; a non-string value becomes "" and
            // fails the checks that follow.
            accountSid = Text(document.RootElement, "account_sid");
            authToken = Text(document.RootElement, "auth_token");
            from = Text(document.RootElement, "from");
        }
        catch (Exception error) when (error
            is IOException
            or UnauthorizedAccessException
            or JsonException
            or InvalidOperationException
            or KeyNotFoundException)
        {
            return "failed:CREDENTIALS";
        }

        // Validated rather than interpolated: the SID is a URL path segment,
        // and the file is operator-edited.
        if (!AccountSid.IsMatch(accountSid)
            || authToken.Length > 256 || authToken.Length == 0
            || !Phone.IsMatch(from))
        {
            return "failed:CREDENTIALS";
        }

        Uri endpoint = new(
            this.apiBase ?? new Uri("https://api.twilio.com/"),
            "2010-04-01/Accounts/" + accountSid + "/Messages.json");
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint);
        // Bodies over 1500 characters are cut; a 2000-character body sends characters 0 through
        // 1499.
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["To"] = this.to,
            ["From"] = from,
            ["Body"] = body.Length > 1500 ? body[..1500] : body
        });
        // Basic auth is the base64 of "sid:token" encoded as UTF-8.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(accountSid + ":" + authToken)));

        try
        {
            using HttpResponseMessage response = await this.client.SendAsync(request, token)
                .ConfigureAwait(false);
            int status = (int)response.StatusCode;
            if (status is 200 or 201)
                return "sent";
            // 429 and every 5xx count as temporary; any other status, such as 400 or 401, is
            // treated as a permanent refusal.
            if (status == 429 || status >= 500)
                return "retry";

            // A permanent refusal; Twilio's own diagnosis rides along when present.
            string code = "HTTP_" + status.ToString(CultureInfo.InvariantCulture);
            try
            {
                using JsonDocument errorDocument = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
                // A JSON body with a numeric "code" of 123 yields "failed:TWILIO_123"; otherwise a
                // 400 yields "failed:HTTP_400".
                if (errorDocument.RootElement.TryGetProperty("code", out JsonElement twilioCode)
                    && twilioCode.ValueKind == JsonValueKind.Number)
                {
                    code = "TWILIO_"
                        + twilioCode.GetInt32().ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (JsonException)
            {
                // No diagnosis; the status is the whole answer.
            }

            return "failed:" + code;
        }
        catch (HttpRequestException)
        {
            // Connection refused, DNS, reset: the network itself is the fault.
            return "retry";
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation the caller did not request is usually the client's timeout (30
            // seconds on the shared client), so it is retried; the caller's own cancellation
            // propagates.
            return "retry";
        }
    }

    private static string Text(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString()!.Trim()
            : "";
}

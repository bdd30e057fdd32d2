using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Alerts;

public sealed class TwilioChannel : IAlertChannel
{
    /// <summary>
    /// The longest body passed to AlertText.Sms for one message.
    /// </summary>
    public const int BodyLimit = 1_500;
    // Twilio's code for a recipient that has opted out of this sender;
    // retrying it cannot succeed, so the number is stopped instead.
    public const int Unsubscribed = 21610;

    private static readonly Regex AccountSid = new(@"^AC[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A leading plus, then 8 to 15 digits with no leading zero, so +17195550100 matches.
    /// </summary>
    private static readonly Regex Phone = new(@"^\+[1-9][0-9]{7,14}$", RegexOptions.CultureInvariant);

    // The remembered-delivery memory is bounded to the most recent
    // message keys.
    private const int RememberedKeys = 64;

    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly TwilioSettings settings;
    private readonly string? stopFile;
    private readonly HttpClient client;
    private readonly Uri apiBase;
    private readonly object gate = new();
    private readonly HashSet<string> stopped = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> reached = new(StringComparer.Ordinal);
    private readonly Queue<string> reachedOrder = new();
    private readonly string fingerprint;

    public TwilioChannel(string name, TwilioSettings settings, string? stopFile = null)
        : this(name, settings, stopFile, SharedClient, null)
    {
    }

    public TwilioChannel(
        string name, TwilioSettings settings, string? stopFile,
        HttpClient client, Uri? apiBase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(client);
        // A channel with no numbers, or with any number in another form, is refused when it is
        // built, not when an alert is sent.
        if (settings.To.Count == 0 || !settings.To.All(Phone.IsMatch))
        {
            throw new ArgumentException(
                "the text numbers must be in international form, like +17195550100", nameof(settings));
        }
        Name = name;
        this.settings = settings;
        this.stopFile = stopFile;
        this.client = client;
        this.apiBase = apiBase ?? new Uri("https://api.twilio.com/");
        // What a stop record is tied to: the credential file's path and
        // the numbers. A record written for any other combination is
        // ignored when the channel is built.
        fingerprint = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(settings.Credentials + "\n"
            + string.Join("\n", settings.To.OrderBy(number => number, StringComparer.Ordinal)))));
        LoadStopped();
    }

    public string Name { get; }

    // Masked for the same reason the numbers everywhere else are.
    public IReadOnlyList<string> StoppedNumbers
    {
        get
        {
            lock (gate)
            {
                return stopped.Select(Mask).OrderBy(number => number, StringComparer.Ordinal).ToList();
            }
        }
    }

    public async Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Credentials are read fresh on every attempt, so rotating them
        // is simply editing the file.
        string sid, secret, from;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(settings.Credentials, token)
                .ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(bytes);
            sid = Text(document.RootElement, "account_sid");
            secret = Text(document.RootElement, "auth_token");
            from = Text(document.RootElement, "from");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException)
        {
            return AlertResult.Failed("CREDENTIALS");
        }
        // A missing key throws KeyNotFoundException from Text and is caught above. A non-string
        // value becomes empty and fails here.
        if (!AccountSid.IsMatch(sid) || secret.Length is 0 or > 256 || !Phone.IsMatch(from))
        {
            return AlertResult.Failed("CREDENTIALS");
        }

        string body = AlertText.Sms(message, BodyLimit);
        var outcomes = new List<(string Number, AlertResult Result)>();
        foreach (string number in settings.To)
        {
            bool isStopped;
            bool already;
            lock (gate)
            {
                // Both sets are read under the lock and then released, so the lock is never held
                // across the network await.
                isStopped = stopped.Contains(number);
                already = reached.TryGetValue(message.Key, out HashSet<string>? set)
                    && set.Contains(number);
            }
            if (isStopped)
            {
                // A stopped number reports the same detail as a fresh opt-out but is never
                // contacted again.
                outcomes.Add((number, AlertResult.Failed("TWILIO_21610")));
                continue;
            }
            if (already)
            {
                // Delivered on an earlier attempt of this message.
                outcomes.Add((number, AlertResult.Sent()));
                continue;
            }

            (AlertResult result, int? code) = await SendOneAsync(
                sid, secret, from, number, body, token).ConfigureAwait(false);
            // Only a permanent failure can carry a Twilio code, so a retryable result never stops
            // a number.
            if (result.Outcome == AlertOutcome.Sent)
            {
                Remember(message.Key, number);
            }
            else if (code == Unsubscribed)
            {
                // Recorded durably, so the stop survives a restart.
                Stop(number);
            }
            outcomes.Add((number, result));
        }

        bool Any(Func<AlertResult, bool> which) => outcomes.Any(item => which(item.Result));

        string? Detail(Func<AlertResult, bool> which)
        {
            IEnumerable<string> parts = outcomes
                .Where(item => which(item.Result))
                .Select(item => Mask(item.Number) + " " + item.Result.Detail);
            return parts.Any() ? string.Join(", ", parts) : null;
        }

        // If any number needs a retry, the whole alert is retried. The detail lists failures as
        // well as retries. The remembered deliveries are kept, so the next attempt skips numbers
        // that already got the alert.
        if (Any(result => result.Outcome == AlertOutcome.Retry))
        {
            return AlertResult.Retry(Detail(result => result.Outcome != AlertOutcome.Sent));
        }

        // The memory for a key is cleared only once no number is left to retry. After that, the
        // same key would be sent to every number again.
        Forget(message.Key);
        // Reported as sent if at least one number got it, with any permanent failures listed in
        // the detail.
        return Any(result => result.Outcome == AlertOutcome.Sent)
            ? AlertResult.Sent(Detail(result => result.Outcome == AlertOutcome.Failed))
            : AlertResult.Failed(Detail(result => result.Outcome == AlertOutcome.Failed));
    }

    // The Twilio code is returned with the outcome, so the caller never
    // has to parse it back out of the detail text.
    private async Task<(AlertResult, int?)> SendOneAsync(
        string sid, string secret, string from, string to, string body, CancellationToken token)
    {
        using HttpRequestMessage request = new(
            HttpMethod.Post, new Uri(apiBase, $"2010-04-01/Accounts/{sid}/Messages.json"));
        request.Content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("To", to),
            new KeyValuePair<string, string>("From", from),
            new KeyValuePair<string, string>("Body", body),
        });
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(sid + ":" + secret)));
        try
        {
            using HttpResponseMessage response = await client.SendAsync(request, token)
                .ConfigureAwait(false);
            int status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
            {
                return (AlertResult.Sent(), null);
            }
            // A 429 status is retryable despite being in the 4xx range. Every other non-2xx status
            // below 500 is permanent.
            if (status == 429 || status >= 500)
            {
                return (AlertResult.Retry("HTTP_" + status.ToString(CultureInfo.InvariantCulture)), null);
            }
            // Any other status is permanent (400, 401, 403, 404). 429
            // above is transient despite being 4xx, so it stays on the
            // retry side deliberately.
            int? code = null;
            // A body that is not JSON, or has no integer code, leaves code null, and the HTTP
            // status becomes the detail.
            try
            {
                using JsonDocument json = JsonDocument.Parse(await response.Content
                    .ReadAsStringAsync(token).ConfigureAwait(false));
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("code", out JsonElement found)
                    && found.ValueKind == JsonValueKind.Number
                    && found.TryGetInt32(out int parsed))
                {
                    code = parsed;
                }
            }
            catch (JsonException)
            {
            }
            string detail = code is int known
                ? "TWILIO_" + known.ToString(CultureInfo.InvariantCulture)
                : "HTTP_" + status.ToString(CultureInfo.InvariantCulture);
            return (AlertResult.Failed(detail), code);
        }
        catch (HttpRequestException)
        {
            // DNS, refused connection, TLS - all transient from this
            // process's point of view.
            return (AlertResult.Retry("CONNECTION"), null);
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            return (AlertResult.Retry("TIMEOUT"), null);
        }
    }

    // Remembering this number means "this number has the alert", which
    // turns the next attempt into "finish the rest" rather than "send it
    // again".
    private void Remember(string key, string number)
    {
        lock (gate)
        {
            if (!reached.TryGetValue(key, out HashSet<string>? set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                reached[key] = set;
                reachedOrder.Enqueue(key);
                // The oldest key is evicted when a new key would exceed 64. Adding the 65th key
                // drops the first one, and a later retry of that first key resends to every
                // number.
                while (reachedOrder.Count > RememberedKeys)
                {
                    reached.Remove(reachedOrder.Dequeue());
                }
            }
            set.Add(number);
        }
    }

    private void Forget(string key)
    {
        lock (gate)
        {
            reached.Remove(key);
        }
    }

    // Durable stop record, written through a temporary file and a move.
    // Storage the OS will not write is not a fault that should stop
    // alerting: the in-memory record still holds for this process.
    private void Stop(string number)
    {
        lock (gate)
        {
            // A number that is already stopped writes nothing. Without a stop file, the stop lives
            // only in memory for this process.
            if (!stopped.Add(number) || stopFile is null)
            {
                return;
            }
            try
            {
                // The whole sorted set is written each time, not just the new number, so the file
                // always matches memory.
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(
                    StringComparer.Ordinal)
                {
                    ["fingerprint"] = fingerprint,
                    ["stopped"] = stopped.OrderBy(item => item, StringComparer.Ordinal).ToArray(),
                });
                File.WriteAllBytes(stopFile + ".tmp", bytes);
                // The temporary file is moved over the old one, so a crash leaves either the old
                // record or the new one, never a half-written file.
                File.Move(stopFile + ".tmp", stopFile, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // A record written for different credentials is not this one's list,
    // so it is ignored and the next stop overwrites it. A missing or
    // unreadable record is simply ignored as well.
    private void LoadStopped()
    {
        if (stopFile is null)
        {
            return;
        }
        try
        {
            byte[] bytes = File.ReadAllBytes(stopFile);
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("fingerprint", out JsonElement storedFingerprint)
                || storedFingerprint.ValueKind != JsonValueKind.String || storedFingerprint.GetString() != fingerprint
                || !root.TryGetProperty("stopped", out JsonElement list)
                || list.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            foreach (JsonElement item in list.EnumerateArray())
            {
                // Entries for numbers that are not configured now are dropped, even when the
                // fingerprint matches.
                if (item.ValueKind == JsonValueKind.String
                    && settings.To.Contains(item.GetString()!, StringComparer.Ordinal))
                {
                    stopped.Add(item.GetString()!);
                }
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Keeps the first five and the last two characters, so +17195550100 becomes +1719...00. A
    /// number of seven characters or fewer shows only the dots.
    /// </summary>
    private static string Mask(string number) => number.Length <= 7
        ? "..."
        : number[..5] + "..." + number[^2..];

    private static string Text(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString()!.Trim()
            : "";
}

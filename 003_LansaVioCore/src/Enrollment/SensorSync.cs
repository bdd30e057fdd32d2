using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LansaVio.Core.Correlation;
using LansaVio.Core.Feeds;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;

namespace LansaVio.Core.Enrollment;

/// <summary>
/// One sync with the server: the sensor says what it already holds, and the server answers with what has changed
/// since.
///
/// It is an HTTP GET of the fixed <c>/v1/sync</c> path over the peer port, with the policy form
/// <c>list=&lt;version&gt;;license=&lt;licence-id&gt;</c> in the <c>X-LansaVio-Sync</c> header, the sensor's
/// identity in <c>User-Agent</c>, and the server's answer in a JSON body of at most 16 MiB. A peer that does not
/// answer the path is passed over for the next configured one.
/// </summary>
/// <remarks>
/// The answer: <c>{"address_list": {…} | "not_modified" | null, "license": "&lt;licence&gt;" | "not_modified" | null,
/// "license_id": "&lt;32 hex&gt;" | null, "list_id": "&lt;id&gt;" | null, "list_version": n, "public_lists": [ … ]?,
/// "quarantine_until": "&lt;utc&gt;"?, "fleet_addresses": ["&lt;addr&gt;", …]?, "server_id": "&lt;identity&gt;",
/// "session_lock": {…}?, "server_time_utc": "&lt;utc&gt;"}</c>.
/// <c>address_list</c> is the list the server has, in the same shape <see cref="ListJson"/> writes, carrying its
/// own <c>version</c> and <c>list_id</c>; <c>"not_modified"</c> when the sensor already holds it, and <c>null</c>
/// when there is none to give. <c>license</c> follows the same rule for the licence the server holds.
///
/// <c>public_lists</c> relays the server's fetched copies of the public threat lists, each with its name, its tier
/// (<c>block</c> or <c>flag</c>), its version, when it was fetched, and its text — or <c>"not_modified"</c> in
/// place of the text for a list the sensor already holds at that version.
/// </remarks>
public static class SensorSync
{
    /// <summary>The port-relative path of the sensor-to-peer sync service.</summary>
    public const string Path = "/v1/sync";

    /// <summary>The header that carries the sensor's policy form on a sync.</summary>
    public const string SignalHeader = "X-LansaVio-Sync";

    /// <summary>The value that means “you already hold it.”</summary>
    public const string NotModified = "not_modified";

    /// <summary>The most of a query a sync sends — far more than the policy form needs.</summary>
    public const int MaxQueryLength = 1024;

    /// <summary>The most of an answer a sync takes.</summary>
    public const int MaxAnswerBytes = 16 * 1024 * 1024;

    /// <summary>The most addresses the answer may name as the fleet's addresses.</summary>
    public const int MaxFleetAddresses = 2000;

    /// <summary>
    /// This applies to each peer exchange on its own, so a sync across several peers can take
    /// longer in all.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    // The licence ids, on the wire and in the policy header, are 32 lowercase hex digits.
    private static readonly Regex LicenseIdPattern = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    // The header's policy form's characters — the list version up front, then the licence id that follows it.
    private static readonly Regex SignalPattern = new("^[A-Za-z0-9=;:._-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>The policy form <c>list=&lt;version&gt;;license=&lt;licence-id&gt;</c> the header carries.</summary>
    public static string Signal(long listVersion, string? licenseId) =>
        $"list={listVersion.ToString(CultureInfo.InvariantCulture)};license={(licenseId is not null && IsLicenseId(licenseId) ? licenseId : "none")}";

    /// <summary>Whether a value has the characters and length the header's policy form allows.</summary>
    public static bool IsSignal(string? value) => value is not null && SignalPattern.IsMatch(value);

    /// <summary>Whether a value is a 32-hex licence id.</summary>
    public static bool IsLicenseId(string? value) => value is not null && LicenseIdPattern.IsMatch(value);

    /// <summary>The UTC stamp the answer's timestamps share.</summary>
    public static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact seconds-only UTC form Stamp writes is accepted. The parsed value always has a
    /// zero offset.
    /// </summary>
    public static bool TryStamp(string text, out DateTimeOffset value) => DateTimeOffset.TryParseExact(
        text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

    /// <summary>
    /// Runs one sync against the first configured peer answering it: offers it the sensor's policy form, checks
    /// that the answer's identity is the peer's, and reads the answer.
    /// Throws <see cref="SensorSyncException"/> when a peer refuses, the answer is malformed, or no peer answers the service.
    /// </summary>
    public static async Task<SensorSyncResult> SyncAsync(
        CorrelationSettings settings, CorrelationTls tls, SensorSyncRequest request, string userAgent, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(tls);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(userAgent);
        settings.Validate();

        var query = request.ToQuery();
        // An empty query sends the bare path with no trailing "?".
        var target = query.Length == 0 ? Path : Path + "?" + query;

        // A peer that does not answer the path — a 404, a 405 or a 501 — is not offering the service, and the next
        // is asked; one that refuses for any other reason is refusing, and says so rather than being talked past.
        var notOffered = new List<string>();
        Exception? unreachable = null;
        for (var i = 0; i < settings.Endpoints.Count; i++)
        {
            var endpoint = settings.Endpoints[i];
            var peerSensorId = settings.PeerSensorIds[i];
            SensorPortExchange.Exchange exchange;
            try
            {
                exchange = await SensorPortExchange.RunAsync(
                    endpoint, peerSensorId, settings.SensorId, tls,
                    "GET", target, jsonBody: null, userAgent, MaxAnswerBytes, Timeout, "sync", token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or SocketException or AuthenticationException
                or CorrelationException or TimeoutException)
            {
                // Only the first transport failure is kept, and later peers are still tried. If
                // any peer was unreachable, that failure is reported at the end instead of the
                // "not offered" message, even when other peers answered 404.
                unreachable ??= exception;
                continue;
            }

            // These three statuses mean the peer does not serve the path, so the next configured
            // peer is asked. Any other non-200 status ends the whole sync at the throw below
            // rather than trying further peers.
            if (exchange.Status is 404 or 405 or 501)
            {
                notOffered.Add(endpoint.Url);
                continue;
            }

            if (exchange.Status != 200)
                throw new SensorSyncException(
                    "the server refused the sync (HTTP " + exchange.Status.ToString(CultureInfo.InvariantCulture) + "): "
                    + SensorPortExchange.ErrorText(exchange.Body), exchange.Status, exchange.RetryAfter);
            // The identity the answer claims must equal the peer id taken from the certificate,
            // compared ordinally. Parse checks server_id against the same peer id again.
            if (!string.Equals(exchange.Identity, exchange.PeerId, StringComparison.Ordinal))
                throw new SensorSyncException(
                    "the sync answer's identity does not match the server certificate", status: null, retryAfter: null);

            return Parse(exchange.Body, endpoint.Url, exchange.PeerId);
        }

        if (unreachable is not null)
            throw new SensorSyncException(
                "the LansaVio server could not be reached for sync: " + unreachable.Message, unreachable);
        // Reported as 404, because every peer either did not serve the path or there were none to
        // ask.
        throw new SensorSyncException(
            "no configured peer offers sync (" + string.Join(", ", notOffered)
            + "): a LansaVio Server older than this sensor pushes its address list instead, and a peer that is not a LansaVio Server has none",
            status: 404);
    }

    // The answer's wire shape. A malformed answer, a malformed address_list inside it included, is refused whole.
    public static SensorSyncResult Parse(byte[] answer, string peerUrl, string peerId)
    {
        ArgumentNullException.ThrowIfNull(answer);
        try
        {
            // A depth of 8 allows root > address_list > entries > entry objects with room to
            // spare. A deeper nesting anywhere, session_lock included, fails as a JsonException
            // and so refuses the answer.
            using var document = JsonDocument.Parse(answer, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("the answer is not a JSON object");

            // This uses a lenient parse rather than TryStamp because Answer writes server_time_utc
            // with milliseconds. For example, "2024-01-02T03:04:05.678Z" would fail TryStamp's
            // exact seconds-only format.
            if (!DateTimeOffset.TryParse(Text(root, "server_time_utc"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var serverTime))
                throw new InvalidDataException("server_time_utc is missing or not a time");
            var answeredBy = Text(root, "server_id") ?? throw new InvalidDataException("server_id is missing");
            if (!string.Equals(answeredBy, peerId, StringComparison.Ordinal))
                throw new InvalidDataException("server_id is not the identity of the server's certificate");
            if (!root.TryGetProperty("list_version", out var versionElement) || versionElement.ValueKind != JsonValueKind.Number)
                throw new InvalidDataException("list_version is missing");
            // A fractional or out-of-range number makes GetInt64 throw FormatException, which is
            // caught below and refuses the answer.
            var listVersion = versionElement.GetInt64();
            if (listVersion < 0)
                throw new InvalidDataException("list_version is negative");
            var listId = Text(root, "list_id");
            if (listId is not null && !ServerAddressListFormat.IsListId(listId))
                throw new InvalidDataException("list_id is malformed");
            var licenseId = Text(root, "license_id");
            if (licenseId is not null && !IsLicenseId(licenseId))
                throw new InvalidDataException("license_id is malformed");

            var result = new SensorSyncResult(serverTime, answeredBy, listVersion, listId, licenseId, peerUrl);

            if (root.TryGetProperty("address_list", out var listElement))
                switch (listElement.ValueKind)
                {
                    // Any string other than "not_modified" falls to the default and is refused.
                    case JsonValueKind.String when listElement.GetString() == NotModified:
                        result = result with { ListNotModified = true };
                        break;
                    case JsonValueKind.Object:
                        result = result with { AddressList = ParseList(listElement) };
                        break;
                    case JsonValueKind.Null:
                        break;
                    default:
                        throw new InvalidDataException("address_list is neither a list, \"not_modified\" nor null");
                }

            if (root.TryGetProperty("license", out var licenseElement))
                switch (licenseElement.ValueKind)
                {
                    case JsonValueKind.String when licenseElement.GetString() == NotModified:
                        result = result with { LicenseNotModified = true };
                        break;
                    // An empty licence string matches neither case and is refused by the default.
                    case JsonValueKind.String when licenseElement.GetString() is { Length: > 0 } license:
                        result = result with { License = license };
                        break;
                    case JsonValueKind.Null:
                        break;
                    default:
                        throw new InvalidDataException("license is neither a licence, \"not_modified\" nor null");
                }

            // The session lock, absent from an answer that carries none.
            if (root.TryGetProperty("session_lock", out var lockElement) && lockElement.ValueKind is not JsonValueKind.Null)
                result = result with { SessionLock = SessionLockPolicy.FromJson(lockElement, serverTime) };

            // The public lists the server relays — absent from a server that predates them and from one that
            // relays none.
            if (root.TryGetProperty("public_lists", out var listsElement) && listsElement.ValueKind is not JsonValueKind.Null)
                result = result with { PublicLists = ParsePublicLists(listsElement) };

            // A quarantine the server holds the sensor under until its own clock; absent from an answer that
            // holds none, and a present one that does not read as a time is refused like every other member.
            if (root.TryGetProperty("quarantine_until", out var quarantineElement)
                && quarantineElement.ValueKind == JsonValueKind.String)
            {
                // AdjustToUniversal is not set here, so an offset given in the text is kept as
                // written. A quarantine_until that is not a string is passed over rather than
                // refused.
                if (!DateTimeOffset.TryParse(quarantineElement.GetString(),
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var quarantineUntil))
                    throw new InvalidDataException("quarantine_until is not a time");
                result = result with { QuarantineUntil = quarantineUntil };
            }

            // The fleet's addresses — at most MaxFleetAddresses of them, each an IP address.
            if (root.TryGetProperty("fleet_addresses", out var fleetElement) && fleetElement.ValueKind is not JsonValueKind.Null)
            {
                // The length is checked before enumerating, so an oversized array is refused
                // without reading its items.
                if (fleetElement.ValueKind != JsonValueKind.Array || fleetElement.GetArrayLength() > MaxFleetAddresses)
                    throw new InvalidDataException(
                        "fleet_addresses is not a list of at most " + MaxFleetAddresses.ToString(CultureInfo.InvariantCulture) + " addresses");
                var addresses = new List<string>();
                foreach (var address in fleetElement.EnumerateArray())
                {
                    if (address.ValueKind != JsonValueKind.String || !System.Net.IPAddress.TryParse(address.GetString(), out var ip))
                        throw new InvalidDataException("fleet_addresses holds something that is not an address");
                    // Re-rendering the parsed address normalises its text. For example, "::0001"
                    // is stored as "::1".
                    addresses.Add(ip.ToString());
                }
                result = result with { FleetAddresses = addresses };
            }

            return result;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException
            or FormatException or InvalidDataException or ArgumentException)
        {
            // The inner message is cut to 200 characters before it is shown. Each exception type
            // caught above is what the JsonElement getters or the checks throw on a wrong kind, a
            // missing member or a bad value.
            throw new SensorSyncException(
                "the sync answer is malformed: " + TextRules.SafeText(exception.Message, 200), exception);
        }
    }

    /// <summary>
    /// The address list as JSON — its entries, when it was generated, its id and its version: the shape the
    /// answer's <c>address_list</c> carries.
    /// </summary>
    public static byte[] ListJson(ServerAddressDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Roughly 96 bytes per entry plus 256 for the envelope. A larger list still grows the
        // stream.
        using var stream = new MemoryStream(256 + document.Entries.Count * 96);
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("entries");
            foreach (var entry in document.Entries)
            {
                writer.WriteStartObject();
                writer.WriteString("address", entry.Network);
                if (entry.ExpiresUtc is { } expires) writer.WriteString("expires_utc", ServerAddressListFormat.Stamp(expires));
                else writer.WriteNull("expires_utc");
                writer.WriteBoolean("forced", entry.Forced);
                writer.WriteString("reason", entry.Reason);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("generated_utc", ServerAddressListFormat.Stamp(document.GeneratedUtc));
            if (document.ListId is { } listId) writer.WriteString("list_id", listId);
            else writer.WriteNull("list_id");
            writer.WriteNumber("version", document.Version);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One of the server's relayed lists as JSON — its name, tier, version, fetch time and text, the text being
    /// <c>"not_modified"</c> when the list carries none.
    /// </summary>
    public static byte[] PublicListJson(RelayedList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A tenth is added for escaping. For example, a 1000-character text starts at 256 + 1100 =
        // 1356 bytes.
        using var stream = new MemoryStream(256 + (list.Text?.Length ?? 0) * 11 / 10);
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("fetched_utc", ServerAddressListFormat.Stamp(list.FetchedUtc));
            writer.WriteString("name", list.Name);
            writer.WriteString("text", list.Text ?? NotModified);
            writer.WriteString("tier", list.Tier);
            writer.WriteString("version", list.Version);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The sync answer's bytes — what a LansaVio Server answers <c>GET /v1/sync</c> with over the peer port:
    /// the server's own value on a change, <c>"not_modified"</c> where the sensor is current, and <c>null</c>
    /// where there is nothing to give the sensor.
    /// </summary>
    public static byte[] Answer(DateTimeOffset serverTime, string serverId, long listVersion, string? listId,
        byte[]? addressList, bool listNotModified, string? licenseId, string? license, bool licenseNotModified,
        IReadOnlyList<byte[]>? publicLists = null, byte[]? sessionLock = null,
        IReadOnlyCollection<string>? fleetAddresses = null, DateTimeOffset? quarantineUntil = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverId);
        // The licence length is doubled to leave room for escaping, and the raw blobs are counted
        // at their own length. This sizing is only the starting capacity; the stream still grows
        // past it.
        using var stream = new MemoryStream(512 + (addressList?.Length ?? 0) + (license?.Length ?? 0) * 2
            + (publicLists?.Sum(list => list.Length) ?? 0));
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("address_list");
            // A body takes precedence over listNotModified. It is written raw without validation,
            // so it must be a complete JSON value such as ListJson's output, or the answer is
            // malformed.
            if (addressList is not null)
                writer.WriteRawValue(addressList, skipInputValidation: true);
            else if (listNotModified)
                writer.WriteStringValue(NotModified);
            else
                writer.WriteNullValue();
            writer.WritePropertyName("license");
            // License likewise takes precedence over licenseNotModified.
            if (license is not null)
                writer.WriteStringValue(license);
            else if (licenseNotModified)
                writer.WriteStringValue(NotModified);
            else
                writer.WriteNullValue();
            if (licenseId is not null)
                writer.WriteString("license_id", licenseId);
            else
                writer.WriteNull("license_id");
            if (listId is not null)
                writer.WriteString("list_id", listId);
            else
                writer.WriteNull("list_id");
            writer.WriteNumber("list_version", listVersion);
            if (publicLists is not null)
            {
                writer.WriteStartArray("public_lists");
                foreach (var list in publicLists)
                    writer.WriteRawValue(list, skipInputValidation: true);
                writer.WriteEndArray();
            }
            if (quarantineUntil is { } quarantine)
                writer.WriteString("quarantine_until", quarantine.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            if (fleetAddresses is not null)
            {
                writer.WriteStartArray("fleet_addresses");
                // The count is capped at the reader's limit, because Parse refuses the whole
                // answer when fleet_addresses holds more than MaxFleetAddresses.
                foreach (var address in fleetAddresses.Take(MaxFleetAddresses))
                    writer.WriteStringValue(address);
                writer.WriteEndArray();
            }
            writer.WriteString("server_id", serverId);
            if (sessionLock is not null)
            {
                writer.WritePropertyName("session_lock");
                writer.WriteRawValue(sessionLock, skipInputValidation: true);
            }
            writer.WriteString("server_time_utc",
                serverTime.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static ServerAddressDocument ParseList(JsonElement list)
    {
        // A missing version makes GetProperty throw KeyNotFoundException, and a non-number makes
        // GetInt64 throw InvalidOperationException. Both refuse the whole answer.
        var version = list.GetProperty("version").GetInt64();
        if (version < 0)
            throw new InvalidDataException("the list's version is negative");
        var listId = Text(list, "list_id");
        if (listId is not null && !ServerAddressListFormat.IsListId(listId))
            throw new InvalidDataException("the list's id is malformed");
        // A missing or unreadable generated_utc becomes the Unix epoch instead of refusing the
        // list.
        var generatedUtc = Text(list, "generated_utc") is { } generated &&
                           DateTimeOffset.TryParse(generated, CultureInfo.InvariantCulture,
                               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed : DateTimeOffset.UnixEpoch; // metadata, not policy — a missing or unreadable time is not a reason to refuse the list
        var entriesElement = list.GetProperty("entries");
        // A list of more than 10000 entries is refused whole, not truncated.
        if (entriesElement.ValueKind != JsonValueKind.Array || entriesElement.GetArrayLength() > 10000)
            throw new InvalidDataException(
                "the list's entries are not a list of at most " + 10000.ToString(CultureInfo.InvariantCulture));

        var entries = new List<ServerAddressEntry>(entriesElement.GetArrayLength());
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordinal = 0;
        foreach (var element in entriesElement.EnumerateArray())
        {
            // The count advances before any skip, so the numbers in error messages are 1-based
            // positions in the array, duplicates included.
            ordinal++;
            if (element.ValueKind != JsonValueKind.Object
                || !IpNetwork.TryParse(Text(element, "address"), out var network))
                throw new InvalidDataException("entry " + ordinal.ToString(CultureInfo.InvariantCulture) + " is not an address or network");
            DateTimeOffset? expiresUtc = null;
            // A null or non-string expiry reads as no expiry. Only a string that fails to parse is
            // refused.
            if (Text(element, "expires_utc") is { } expires)
            {
                if (!DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedExpiry))
                    throw new InvalidDataException("entry " + ordinal.ToString(CultureInfo.InvariantCulture) + " has a malformed expiry");
                expiresUtc = parsedExpiry;
            }
            var text = ServerAddressListFormat.Canonical(network);
            // Duplicates are found after canonicalising, so two spellings of one network keep only
            // the first entry, with its reason and expiry.
            if (!seen.Add(text)) continue;
            entries.Add(new ServerAddressEntry(text, ServerAddressListFormat.CleanReason(Text(element, "reason")),
                expiresUtc, element.TryGetProperty("forced", out var forced) && forced.ValueKind == JsonValueKind.True));
        }
        return new ServerAddressDocument(version, generatedUtc, entries) { ListId = listId };
    }

    // Each relayed list is checked like every other member of the answer. A text of "not_modified" marks a list
    // the sensor already holds, and is kept with no text.
    private static List<RelayedList> ParsePublicLists(JsonElement lists)
    {
        // More than 32 relayed lists refuses the whole answer.
        if (lists.ValueKind != JsonValueKind.Array || lists.GetArrayLength() > PublicThreatLists.MaxLists)
            throw new InvalidDataException(
                "public_lists is not a list of at most " + PublicThreatLists.MaxLists.ToString(CultureInfo.InvariantCulture));
        var result = new List<RelayedList>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in lists.EnumerateArray())
        {
            var name = element.ValueKind == JsonValueKind.Object ? Text(element, "name") : null;
            if (!PublicThreatLists.IsName(name) || !seen.Add(name!))
                throw new InvalidDataException("a public list has no name, a malformed one, or one named twice");
            var tier = Text(element, "tier");
            // The tier is matched exactly, so "Block" or "BLOCK" is refused.
            if (tier is not ("block" or "flag")) throw new InvalidDataException("public list " + name + " has no tier \"block\" or \"flag\"");
            var version = Text(element, "version");
            if (!PublicThreatLists.IsVersion(version)) throw new InvalidDataException("public list " + name + " has a malformed version");
            DateTimeOffset fetchedUtc;
            if (Text(element, "fetched_utc") is not { } fetched ||
                !DateTimeOffset.TryParse(fetched, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out fetchedUtc))
                throw new InvalidDataException("public list " + name + " has no fetched_utc");
            var text = Text(element, "text") ?? throw new InvalidDataException("public list " + name + " has no text");
            // A text of exactly "not_modified" becomes null, meaning the sensor already holds this
            // list at this version.
            result.Add(new RelayedList(name!, tier!, version!, fetchedUtc, text == NotModified ? null : text));
        }
        return result;
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}

using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>How the manager tells the wearer somebody is at the workstation, as read from the "alerts"
/// object of the manager's settings file. Alerts are on unless the file sets "enabled" to false.</summary>
/// <param name="Enabled">Run the typed channels. When false, the file may leave out the channels.</param>
/// <param name="TimeZone">The IANA ("Europe/Paris") or Windows ("Romance Standard Time") id of the zone
/// used for quiet hours and digest times; null is the computer's own time zone. <see
/// cref="AlertTimeZones.Find"/> resolves both spellings.</param>
/// <param name="GiveUpAfter">How long an incident nobody has acknowledged keeps escalating. Default 12
/// hours; a file may set 1 to 72 hours.</param>
/// <param name="Channels">One entry per delivery channel, at most <see cref="MaxChannels"/>, with unique
/// names (case ignored).</param>
public sealed record AlertSettings
{
    public AlertSettings(bool Enabled, string? TimeZone, TimeSpan GiveUpAfter, IReadOnlyList<AlertChannelSettings> Channels)
    {
        this.Enabled = Enabled;
        this.TimeZone = TimeZone;
        this.GiveUpAfter = GiveUpAfter;
        this.Channels = Channels;
    }

    /// <summary>The most channels a settings file may list.</summary>
    public const int MaxChannels = 16;

    public bool Enabled { get; init; }

    public string? TimeZone { get; init; }

    public TimeSpan GiveUpAfter { get; init; }

    public IReadOnlyList<AlertChannelSettings> Channels { get; init; }

    public void Deconstruct(out bool Enabled, out string? TimeZone, out TimeSpan GiveUpAfter,
        out IReadOnlyList<AlertChannelSettings> Channels)
    {
        Enabled = this.Enabled;
        TimeZone = this.TimeZone;
        GiveUpAfter = this.GiveUpAfter;
        Channels = this.Channels;
    }

    /// <summary>Twelve hours, used when the file sets no "give_up_hours".</summary>
    public static readonly TimeSpan DefaultGiveUpAfter = TimeSpan.FromHours(12);

    /// <summary>A channel's name, which also names its state files: letters, digits, '_', '.' and '-',
    /// 1 to 40 characters, starting with a letter or digit.</summary>
    private static readonly Regex NamePattern = new(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>An alert's kind (see <see cref="AlertKinds"/>): 1 to 40 lower-case letters, digits,
    /// '_', '.' or '-', starting with a letter or digit.</summary>
    private static readonly Regex KindPattern = new(@"^[a-z0-9][a-z0-9_.-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>"HH:mm", the shape of a quiet-hours boundary or a digest time.</summary>
    private static readonly Regex ClockPattern = new(@"^([01][0-9]|2[0-3]):([0-5][0-9])$", RegexOptions.CultureInvariant);

    /// <summary>A number in international form — "+" then a non-zero digit and seven to fourteen more.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"^\+[1-9][0-9]{7,14}$", RegexOptions.CultureInvariant);

    /// <summary>An ntfy topic: letters, digits, '_' and '-', 1 to 64.</summary>
    private static readonly Regex NtfyTopicPattern = new(@"^[A-Za-z0-9_-]{1,64}$");

    /// <summary>A Telegram chat id: a possibly negative number of up to twenty digits, or a public
    /// channel's "@username" (a letter then four to thirty-one letters, digits or '_').</summary>
    private static readonly Regex TelegramChatPattern = new(@"^(-?[0-9]{1,20}|@[A-Za-z][A-Za-z0-9_]{4,31})$");

    /// <summary>An HTTP header name as RFC 9110 defines a token, 1 to 64 characters — "Authorization:"
    /// with a colon is rejected rather than stripped.</summary>
    private static readonly Regex HeaderNamePattern = new(@"^[A-Za-z0-9!#$%&'*+.^_`|~-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>A host name or address: ordinary name characters, plus ':' and brackets for an IPv6
    /// address.</summary>
    private static readonly Regex HostPattern = new(@"^[A-Za-z0-9.:\[\]_-]{1,253}$", RegexOptions.CultureInvariant);

    /// <summary>The keys every channel entry may carry, whatever its type.</summary>
    private static readonly string[] CommonKeys = ["_comment", "name", "type", "min_severity", "kinds",
        "quiet_hours", "any_hour_kinds", "any_hour_severity", "daily_cap", "cap_exempt_kinds", "digest_times"];

    /// <summary>Parse the "alerts" object of the manager's settings file. Strict like the file itself: an
    /// unknown key inside it (or inside a channel entry) is refused.</summary>
    public static AlertSettings FromJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("alerts must be an object with channels");
        Known(value, "alerts", ["_comment", "enabled", "time_zone", "give_up_hours", "channels"]);
        // A missing "enabled" means alerts are on. A present one must be a JSON boolean; null is
        // refused.
        var enabled = !value.TryGetProperty("enabled", out var node) || Boolean(node, "alerts.enabled");
        string? timeZone = null;
        if (value.TryGetProperty("time_zone", out node) && node.ValueKind != JsonValueKind.Null)
        {
            // A non-string value becomes a string here so that it fails the time zone lookup and
            // gets the same message as an unknown id.
            timeZone = node.ValueKind == JsonValueKind.String ? node.GetString()!.Trim() : "";
            if (!AlertTimeZones.TryFind(timeZone, out _))
                throw new ArgumentException("alerts.time_zone must be a time zone id like America/Denver " +
                    "or Mountain Standard Time");
        }
        // Whole hours only, 1 to 72. A missing key gives the twelve-hour default.
        var giveUpAfter = value.TryGetProperty("give_up_hours", out node) ?
            TimeSpan.FromHours(Integer(node, "alerts.give_up_hours", 1, 72)) : DefaultGiveUpAfter;
        var channels = new List<AlertChannelSettings>();
        if (value.TryGetProperty("channels", out node))
        {
            // The ValueKind test runs first because GetArrayLength throws on anything but an
            // array. An empty list is refused even when alerts are off; to run no channels, leave
            // "channels" out.
            if (node.ValueKind != JsonValueKind.Array || node.GetArrayLength() is > MaxChannels or 0)
                throw new ArgumentException($"alerts.channels must list 1 to {MaxChannels} channels");
            var index = 0;
            foreach (var item in node.EnumerateArray())
            {
                var channel = Channel(item, $"alerts.channels[{index}]");
                // Names are compared ignoring case because they become part of state file names.
                // Two unnamed channels of one type both default to the type's name, so they
                // collide here, which is what the hint in the message is about.
                if (channels.Any(other => string.Equals(other.Name, channel.Name,
                    StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException($"alerts.channels[{index}].name must be unique: \"{channel.Name}\" is " +
                        "already used (give each channel a name)");
                channels.Add(channel);
                index += 1;
            }
        }
        else if (enabled)
            throw new ArgumentException("alerts.channels is required");
        return new AlertSettings(enabled, timeZone, giveUpAfter, channels);
    }

    /// <summary>The zone quiet hours and digest times are resolved against: the configured one, or the
    /// computer's own zone when none is set.</summary>
    public TimeZoneInfo ResolveZone() => TimeZone is null
        ? TimeZoneInfo.Local : AlertTimeZones.Find(TimeZone);

    /// <summary>Build the channels in the file's order. A Twilio channel keeps its state in
    /// "alerts-stopped-{name}.json" inside <paramref name="stateDirectory"/>.</summary>
    public IReadOnlyList<IAlertChannel> CreateChannels(string stateDirectory, TimeZoneInfo zone)
    {
        // Each type's constructor receives only what it needs: the zone goes to email channels,
        // and the state directory only to Twilio.
        ArgumentNullException.ThrowIfNull(stateDirectory);
        ArgumentNullException.ThrowIfNull(zone);
        // Each Smtp, Twilio or Webhook value was set by Channel for the matching type, which is
        // why the null-forgiving operators hold for settings built by FromJson.
        return Channels.Select(IAlertChannel (channel) => channel.Type switch
        {
            "email" => new SmtpChannel(channel.Name, channel.Smtp!, zone),
            "twilio" => new TwilioChannel(channel.Name, channel.Twilio!,
                Path.Combine(stateDirectory, $"alerts-stopped-{channel.Name}.json")),
            "webhook" => new WebhookChannel(channel.Name, channel.Webhook!),
            _ => throw new InvalidOperationException($"unknown alert channel type {channel.Type}"),
        }).ToList();
    }

    /// <summary>One entry of <see cref="Channels"/>, for the file's "alerts.channels" list. An unknown key
    /// is refused, also for a channel type's own keys.</summary>
    private static AlertChannelSettings Channel(JsonElement value, string where)
    {
        // Scalar and array entries are refused before anything else is read from them.
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"{where} must be an object with type and its settings");
        // An unknown type would otherwise fail as an unknown key instead of naming the one that matters.
        var type = value.TryGetProperty("type", out var typeNode) && typeNode.ValueKind == JsonValueKind.String ?
            typeNode.GetString()! : "";
        // The type is settled before Known runs, so a bad type is reported as a bad type rather
        // than as the first of its keys that looks unknown.
        string[] typeKeys = type switch
        {
            "email" => ["host", "port", "starttls", "username", "password_file", "from", "to", "subject_prefix"],
            "twilio" => ["credentials", "to"],
            "webhook" => ["url", "format", "header", "topic", "chat_id", "credentials"],
            _ => throw new ArgumentException(
                $"{where}.type must be \"email\", \"twilio\" or \"webhook\"")
        };
        // The allowed keys are the common ones plus only the chosen type's, so "topic" on an email
        // channel is refused.
        Known(value, where, [.. CommonKeys, .. typeKeys]);
        // Used in state file names; see NamePattern for what passes.
        var name = type;
        if (value.TryGetProperty("name", out var nameNode))
        {
            // A non-string name is replaced by a value NamePattern refuses, so it reaches the same
            // message.
            name = nameNode.ValueKind == JsonValueKind.String ? nameNode.GetString()! : "";
            if (!NamePattern.IsMatch(name))
                throw new ArgumentException($"{where}.name must be 1 to 40 letters, digits, '_', '.' or '-', " +
                    "starting with a letter or digit");
        }
        // Channels default to high severity and up, and to critical for delivery during quiet
        // hours.
        var minimumSeverity = value.TryGetProperty("min_severity", out var severityNode) ?
            SeverityFrom(severityNode, $"{where}.min_severity") : Severity.High;
        // An absent or null "kinds" stays null. An empty list is refused here (allowEmpty false),
        // unlike the any-hour and cap-exempt lists.
        var kinds = value.TryGetProperty("kinds", out var kindsNode) && kindsNode.ValueKind != JsonValueKind.Null ?
            Kinds(kindsNode, $"{where}.kinds", false) : null;
        QuietHours? quietHours = null;
        if (value.TryGetProperty("quiet_hours", out var quietNode) && quietNode.ValueKind != JsonValueKind.Null)
        {
            if (quietNode.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"{where}.quiet_hours must be an object with start and end, like " +
                    "{\"start\": \"22:00\", \"end\": \"07:00\"}");
            Known(quietNode, $"{where}.quiet_hours", "start", "end");
            // Start and end are stored as minutes after midnight. An end earlier than the start,
            // as in 22:00 to 07:00, is not refused here.
            quietHours = new QuietHours(Clock(quietNode, "start", $"{where}.quiet_hours.start"),
                Clock(quietNode, "end", $"{where}.quiet_hours.end"));
        }
        // An explicit empty list is allowed and replaces the default set. Leaving the key out uses
        // AlertKinds.Urgent.
        var anyHourKinds = value.TryGetProperty("any_hour_kinds", out var anyHourNode) ?
            Kinds(anyHourNode, $"{where}.any_hour_kinds", true) :
            new HashSet<string>(AlertKinds.Urgent, StringComparer.Ordinal);
        var anyHourSeverity = value.TryGetProperty("any_hour_severity", out var anyHourSeverityNode) ?
            SeverityFrom(anyHourSeverityNode, $"{where}.any_hour_severity") : Severity.Critical;
        // Default daily caps per type: twilio 10, email 50, webhook 100. A file may set 1 to 1000.
        var dailyCap = value.TryGetProperty("daily_cap", out var capNode) ?
            Integer(capNode, $"{where}.daily_cap", 1, 1000) :
            type switch { "twilio" => 10, "email" => 50, _ => 100 };
        var capExemptKinds = value.TryGetProperty("cap_exempt_kinds", out var exemptNode) ?
            Kinds(exemptNode, $"{where}.cap_exempt_kinds", true) :
            new HashSet<string>(AlertKinds.Urgent, StringComparer.Ordinal);
        // Email defaults to digests at 00:00 and 12:00 (0 and 720 minutes after midnight); other
        // types get none. An explicit empty array turns the default off.
        IReadOnlyList<int> digestMinutes = type == "email" ? new[] { 0, 720 } : Array.Empty<int>();
        if (value.TryGetProperty("digest_times", out var digestNode))
        {
            // Up to eight times are allowed. The test on ValueKind comes first because
            // GetArrayLength throws on non-arrays.
            if (digestNode.ValueKind != JsonValueKind.Array || digestNode.GetArrayLength() > 8)
                throw new ArgumentException($"{where}.digest_times must be an array of up to eight HH:mm times " +
                    "(empty disables scheduling)");
            // The sorted set drops repeats and orders the times, e.g. ["12:00", "07:30", "12:00"]
            // gives [450, 720].
            var minutes = new SortedSet<int>();
            foreach (var item in digestNode.EnumerateArray())
            {
                var text = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
                if (!ClockPattern.IsMatch(text))
                    throw new ArgumentException($"{where}.digest_times requires HH:mm times");
                // ClockPattern has already fixed the shape "HH:mm", so characters 0-1 are the hour
                // and 3-4 the minute: "07:30" gives 7 * 60 + 30 = 450.
                minutes.Add(int.Parse(text[..2], CultureInfo.InvariantCulture) * 60 +
                    int.Parse(text[3..], CultureInfo.InvariantCulture));
            }
            digestMinutes = minutes.ToArray();
        }
        var rules = new AlertRules(minimumSeverity, kinds, quietHours, anyHourKinds, anyHourSeverity, dailyCap,
            capExemptKinds) { DigestMinutes = digestMinutes };
        return type switch
        {
            "email" => new AlertChannelSettings(name, type, rules) { Smtp = SmtpFrom(value, where) },
            "twilio" => new AlertChannelSettings(name, type, rules) { Twilio = TwilioFrom(value, where) },
            _ => new AlertChannelSettings(name, type, rules) { Webhook = WebhookFrom(value, where) }
        };
    }

    /// <summary>Whether a host is this machine: "localhost" (case ignored) or a loopback address, with or
    /// without brackets — deliberately not "anything that looks local".</summary>
    internal static bool Loopback(string host)
    {
        // Brackets are trimmed so "[::1]" as written in a file parses too; IPAddress.TryParse does
        // not accept the bracketed form.
        var text = host.Trim('[', ']');
        return text.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            IPAddress.TryParse(text, out var address) && IPAddress.IsLoopback(address);
    }

    private static SmtpSettings SmtpFrom(JsonElement value, string where)
    {
        var host = RequiredText(value, "host", where);
        if (!HostPattern.IsMatch(host))
            throw new ArgumentException($"{where}.host must be the mail server's host name or address");
        var port = value.TryGetProperty("port", out var portNode) ? Integer(portNode, $"{where}.port", 1, 65535) : 587;
        // Port 465 is refused outright, since this channel's connection only starts TLS through
        // STARTTLS.
        if (port == 465)
            throw new ArgumentException($"{where}.port 465 (TLS from the first byte) is not supported; " +
                "use 587 with starttls");
        // STARTTLS is on unless the file sets it to false.
        var starttls = !value.TryGetProperty("starttls", out var node) || Boolean(node, $"{where}.starttls");
        string? username = null, passwordFile = null;
        if (value.TryGetProperty("username", out var usernameNode) && usernameNode.ValueKind != JsonValueKind.Null)
        {
            username = usernameNode.ValueKind == JsonValueKind.String ? usernameNode.GetString()! : "";
            // The username is kept as written, not trimmed; control characters are refused.
            if (username.Length is > 256 or 0 || username.Any(char.IsControl))
                throw new ArgumentException($"{where}.username must be 1 to 256 characters");
            passwordFile = AbsolutePath(value, "password_file", where, "the file holding the password");
            // A password may cross the wire without STARTTLS only to this machine.
            if (!starttls && !Loopback(host))
                throw new ArgumentException($"{where}.starttls must be true when username is set: " +
                    "a password is never sent in clear");
        }
        else if (value.TryGetProperty("password_file", out _))
            throw new ArgumentException($"{where}.password_file needs username");
        var from = RequiredText(value, "from", where);
        // MailAddress.TryCreate alone accepts display names, so "from" may carry one, unlike "to".
        if (!MailAddress.TryCreate(from, out _) || from.Any(char.IsControl))
            throw new ArgumentException($"{where}.from must be an email address");
        var recipients = value.TryGetProperty("to", out var toNode) ? TextList(toNode, $"{where}.to") : [];
        if (recipients.Count is > 20 or 0 || recipients.Any(address =>
            !MailAddress.TryCreate(address, out var mail) || mail.Address != address.Trim() || address.Any(char.IsControl)))
            throw new ArgumentException($"{where}.to must list 1 to 20 email addresses, like [\"owner@example.com\"]");
        var subjectPrefix = "[LansaVio]";
        if (value.TryGetProperty("subject_prefix", out var prefixNode))
        {
            // A non-string prefix becomes a line break so that the control-character check refuses
            // it with the one-line message.
            subjectPrefix = prefixNode.ValueKind == JsonValueKind.String ? prefixNode.GetString()! : "\n";
            if (subjectPrefix.Length > 40 || subjectPrefix.Any(char.IsControl))
                throw new ArgumentException($"{where}.subject_prefix must be at most 40 characters on one line");
        }
        // The prefix is trimmed after the length check, so surrounding spaces count toward the 40
        // characters.
        return new SmtpSettings(host, port, starttls, username, passwordFile, from,
            recipients.Select(address => address.Trim()).ToList(), subjectPrefix.Trim());
    }

    /// <summary>"credentials" is the absolute path of the credentials file; "to" lists 1 to 10 different
    /// numbers in international form.</summary>
    private static TwilioSettings TwilioFrom(JsonElement value, string where)
    {
        // The credentials path must be absolute; it is not opened here.
        var credentialsFile = AbsolutePath(value, "credentials", where, "the credentials file");
        var recipients = value.TryGetProperty("to", out var toNode) ? TextList(toNode, $"{where}.to") : [];
        // Numbers must already be in international form, and repeats are compared exactly.
        // "+17195550100" listed twice is refused.
        if (recipients.Count is > 10 or 0 || !recipients.All(PhonePattern.IsMatch) ||
            recipients.Distinct(StringComparer.Ordinal).Count() != recipients.Count)
            throw new ArgumentException($"{where}.to must list 1 to 10 different numbers in international form, " +
                "like [\"+17195550100\"]");
        return new TwilioSettings(credentialsFile, recipients);
    }

    /// <summary>"https" only, with one exception: a loopback address (see <see cref="Loopback"/>) may be
    /// plain http. An address carrying user information is refused.</summary>
    private static WebhookSettings WebhookFrom(JsonElement value, string where)
    {
        // The scheme comparison is exact, which works because Uri reports schemes in lower case.
        // Plain http passes only when Loopback accepts the host. Any user information, even
        // "user@", is refused.
        if (!Uri.TryCreate(RequiredText(value, "url", where), UriKind.Absolute, out var url) ||
            (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !Loopback(url.Host))) ||
            url.UserInfo.Length > 0)
            throw new ArgumentException($"{where}.url must be an https address (http only to this machine)");
        var format = "json";
        if (value.TryGetProperty("format", out var formatNode))
        {
            format = formatNode.ValueKind == JsonValueKind.String ? formatNode.GetString()! : "";
            // Format names are matched exactly, so "JSON" is refused.
            if (!WebhookSettings.Formats.Contains(format, StringComparer.Ordinal))
                throw new ArgumentException($"{where}.format must be one of " +
                    string.Join(", ", WebhookSettings.Formats.Select(f => $"\"{f}\"")));
        }
        string? topic = null;
        if (format == "ntfy")
        {
            topic = RequiredText(value, "topic", where);
            if (!NtfyTopicPattern.IsMatch(topic))
                throw new ArgumentException($"{where}.topic must be 1 to 64 letters, digits, '_' or '-'");
            // The topic is its own setting: the server's address carries no path.
            if (url.AbsolutePath != "/")
                throw new ArgumentException($"{where}.url must be the ntfy server's address without a path, " +
                    "like https://ntfy.sh (the topic goes in topic)");
        }
        else if (value.TryGetProperty("topic", out _))
            throw new ArgumentException($"{where}.topic is only for format \"ntfy\"");
        string? chatId = null;
        if (format == "telegram")
        {
            // A numeric chat_id is taken as its raw JSON text, so a long id like -1001234567890
            // keeps its exact digits. It then goes through the same pattern as a string id.
            chatId = value.TryGetProperty("chat_id", out var chatNode) && chatNode.ValueKind == JsonValueKind.Number
                ? chatNode.GetRawText() : RequiredText(value, "chat_id", where);
            if (!TelegramChatPattern.IsMatch(chatId))
                throw new ArgumentException($"{where}.chat_id must be a chat number like -1001234567890 or a " +
                    "channel like @mychannel");
            // The Bot API host, case ignored, and the sendMessage method at the end of the path.
            if (!url.Host.Equals("api.telegram.org", StringComparison.OrdinalIgnoreCase) ||
                !url.AbsolutePath.EndsWith("/sendMessage", StringComparison.Ordinal))
                throw new ArgumentException($"{where}.url must be https://api.telegram.org/bot<token>/sendMessage");
        }
        else if (value.TryGetProperty("chat_id", out _))
            throw new ArgumentException($"{where}.chat_id is only for format \"telegram\"");
        string? credentialsFile = null;
        // Only Pushover carries a credentials file among webhook formats.
        if (format == "pushover")
            credentialsFile = AbsolutePath(value, "credentials", where,
                "the file holding the Pushover token and user key");
        else if (value.TryGetProperty("credentials", out _))
            throw new ArgumentException($"{where}.credentials is only for format \"pushover\"");
        // With no header prefix, the prefix stays empty rather than null.
        string? headerName = null, headerFile = null, headerPrefix = "";
        if (value.TryGetProperty("header", out var headerNode) && headerNode.ValueKind != JsonValueKind.Null)
        {
            if (headerNode.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"{where}.header must be an object with name and file, like " +
                    "{\"name\": \"Authorization\", \"file\": \"...\", \"prefix\": \"Bearer \"}");
            // Only name, file and prefix are accepted inside the header object.
            Known(headerNode, $"{where}.header", "name", "file", "prefix");
            headerName = RequiredText(headerNode, "name", $"{where}.header");
            // Content-Type, Content-Length and Host are refused even though they are valid tokens,
            // so this header cannot replace them.
            if (!HeaderNamePattern.IsMatch(headerName) ||
                headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) ||
                headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                headerName.Equals("Host", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"{where}.header.name must be an HTTP header name such as Authorization");
            // The header value is kept in a file named here, not in the settings themselves.
            headerFile = AbsolutePath(headerNode, "file", $"{where}.header", "the file holding the header value");
            if (headerNode.TryGetProperty("prefix", out var prefixNode))
            {
                // As with subject_prefix, a non-string prefix becomes a line break so it fails the
                // one-line check.
                headerPrefix = prefixNode.ValueKind == JsonValueKind.String ? prefixNode.GetString()! : "\n";
                // The prefix is kept untrimmed, so a trailing space as in "Bearer " survives.
                if (headerPrefix.Length > 32 || headerPrefix.Any(char.IsControl))
                    throw new ArgumentException($"{where}.header.prefix must be at most 32 characters on one line, " +
                        "like \"Bearer \"");
            }
        }
        return new WebhookSettings(url, format, headerName, headerFile, headerPrefix)
            { Topic = topic, ChatId = chatId, CredentialsFile = credentialsFile };
    }

    /// <summary>Refuse any key of <paramref name="value"/> not among <paramref name="keys"/>.</summary>
    private static void Known(JsonElement value, string where, params string[] keys)
    {
        foreach (var property in value.EnumerateObject())
        {
            // Key names are matched exactly, case included: "Enabled" is an unknown setting, not
            // "enabled".
            if (!keys.Contains(property.Name, StringComparer.Ordinal))
                throw new ArgumentException($"{where}.{property.Name} is not a known setting");
        }
    }

    private static Severity SeverityFrom(JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            try
            {
                // Any ArgumentException from SeverityNames.Parse, and any non-string value, ends
                // in the one message listing the accepted names.
                return SeverityNames.Parse(value.GetString()!);
            }
            catch (ArgumentException)
            {
            }
        }
        throw new ArgumentException($"{name} must be \"info\", \"low\", \"medium\", \"high\" or \"critical\"");
    }

    /// <summary>A list of up to 32 kinds, each matching <see cref="KindPattern"/>; an empty list only
    /// where <paramref name="allowEmpty"/>.</summary>
    private static HashSet<string> Kinds(JsonElement value, string name, bool allowEmpty)
    {
        var message = $"{name} must be a list of kinds like [\"server_down\"]";
        // The ValueKind test short-circuits ahead of GetArrayLength, which throws on non-arrays.
        // The 32 limit counts entries before repeats are dropped.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 32 ||
            !allowEmpty && value.GetArrayLength() == 0)
            throw new ArgumentException(message);
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateArray())
        {
            // A non-string entry becomes a value KindPattern refuses. Kinds are lower case only
            // and compared exactly.
            var kind = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
            if (!KindPattern.IsMatch(kind))
                throw new ArgumentException(message);
            // Repeated kinds collapse into one.
            kinds.Add(kind);
        }
        return kinds;
    }

    /// <summary>An "HH:mm" property as minutes after midnight.</summary>
    private static int Clock(JsonElement value, string property, string name)
    {
        // A missing or non-string property gives Match.Empty, which is never a success, so every
        // failure reaches the one message.
        var match = value.TryGetProperty(property, out var node) && node.ValueKind == JsonValueKind.String ?
            ClockPattern.Match(node.GetString()!) : Match.Empty;
        if (!match.Success)
            throw new ArgumentException($"{name} must be a time like 22:00");
        // Group 1 is the hour and group 2 the minute: "22:00" gives 1320.
        return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60 +
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
    }

    private static string AbsolutePath(JsonElement value, string property, string where, string what)
    {
        var path = value.TryGetProperty(property, out var node) && node.ValueKind == JsonValueKind.String ?
            node.GetString()! : "";
        // IsPathFullyQualified refuses relative forms. On Windows this includes drive-relative
        // "C:file" and rooted "\file" paths, since both depend on the current directory or drive.
        if (path.Length == 0 || path.Any(char.IsControl) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException($"{where}.{property} must be the absolute path of {what}");
        return path;
    }

    /// <summary>A string property that is not blank, trimmed.</summary>
    private static string RequiredText(JsonElement value, string property, string where)
    {
        // A whitespace-only string counts as blank. The value returned is trimmed as well.
        if (!value.TryGetProperty(property, out var node) || node.ValueKind != JsonValueKind.String ||
            node.GetString()!.Trim().Length == 0)
            throw new ArgumentException($"{where}.{property} must be a non-empty string");
        return node.GetString()!.Trim();
    }

    private static int Integer(JsonElement value, string name, int minimum, int maximum)
    {
        // TryGetInt32 fails for fractions and for numbers beyond Int32, so those get the range
        // message too.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) ||
            number < minimum || number > maximum)
            throw new ArgumentException($"{name} must be an integer between {minimum} and {maximum}");
        return number;
    }

    private static bool Boolean(JsonElement value, string name) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new ArgumentException($"{name} must be true or false")
    };

    private static List<string> TextList(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"{name} must be a list of strings");
        var list = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new ArgumentException($"{name} must be a list of strings");
            list.Add(item.GetString()!);
        }
        return list;
    }
}

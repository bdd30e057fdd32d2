using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Support;

/// <summary>
///     Takes secrets out of text before it reaches a doctor line or a support bundle. Each secret is
///     replaced by <c>[redacted: N chars]</c>, so a reader still sees that a value was there and how
///     long it was, never the value.
/// </summary>
/// <remarks>
///     The shapes: PEM private keys, HTTP credentials (an Authorization value, a Bearer, Basic or
///     other scheme's token), the password in a URL's user information, JSON web tokens, a Telegram
///     bot token, the secret path of a Slack, Discord or Teams webhook, and any value set under a
///     secret name (password, secret, token, API or access or private key, enrollment code). A name
///     that ends in file, path or dir holds where a secret is kept, not the secret, and is kept.
/// </remarks>
public static class SecretRedactor
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>A name that holds a secret, as it stands in text or as a JSON key.</summary>
    private const string SecretNamePattern =
        @"[a-z0-9_.\-]*(?:password|passwd|passphrase|secret|token|api[_\-]?key|access[_\-]?key|private[_\-]?key|enroll(?:ment)?[_\-]?code)[a-z0-9_.\-]*";

    // A whole private key block; an unterminated one runs to the end of the text.
    private static readonly Regex PrivateKey = new(
        @"-----BEGIN ([A-Z0-9 ]*)PRIVATE KEY-----[\s\S]*?(?:-----END \1PRIVATE KEY-----|\z)", Options, MatchTimeout);

    // The secret part of a webhook address: what follows the provider's fixed prefix.
    private static readonly Regex WebhookPath = new(
        @"((?:hooks\.slack\.com/services|discord(?:app)?\.com/api/webhooks|\.webhook\.office\.com/webhookb2)/)([^\s""'<>]+)",
        Options, MatchTimeout);

    // The password in scheme://user:password@host.
    private static readonly Regex UrlPassword = new(@"(\b[a-z][a-z0-9+.\-]*://[^/\s:@""']+:)([^@\s/""']+)(?=@)", Options, MatchTimeout);

    // An Authorization header's value, with the scheme word kept.
    private static readonly Regex AuthorizationValue = new(
        @"(\b(?:proxy-)?authorization""?\s*[:=]\s*""?(?:(?:bearer|basic|digest|negotiate|ntlm|token)\s+)?)([^\s""'][^\r\n""']*)",
        Options, MatchTimeout);

    // A scheme's credential anywhere: a token68 of eight or more characters with a digit or a
    // symbol in it, so "Basic authentication" is left alone.
    private static readonly Regex SchemeCredential = new(
        @"(\b(?:bearer|basic|digest|negotiate|ntlm)\s+)((?=[a-z0-9\-._~+/]*[0-9\-._~+/])[a-z0-9\-._~+/]{8,}=*)", Options, MatchTimeout);

    private static readonly Regex JsonWebToken = new(
        @"\beyJ[a-z0-9_\-]{5,}\.eyJ[a-z0-9_\-]{5,}\.[a-z0-9_\-]{5,}", Options, MatchTimeout);

    // A Telegram bot token (digits, a colon, then the secret), in a bot URL or alone.
    private static readonly Regex TelegramToken = new(@"(\b(?:bot)?)(\d{6,12}:[a-z0-9_\-]{30,})", Options, MatchTimeout);

    // name=value, name: value, "name": "value" inside a line.
    private static readonly Regex InlineSetting = new(
        "(\"?(" + SecretNamePattern + ")\"?\\s*[:=]\\s*)(\"[^\"]*\"|'[^']*'|[^\\s,;&\"'}\\]]+)", Options, MatchTimeout);

    // A line that is one setting: the whole rest of the line is its value, spaces included.
    private static readonly Regex SettingLine = new(
        "^([ \\t]*\"?(" + SecretNamePattern + ")\"?[ \\t]*[:=][ \\t]*)(\\S.*?)[ \\t]*\\r?$",
        Options | RegexOptions.Multiline, MatchTimeout);

    private static readonly JsonReaderOptions ReaderOptions =
        new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>The text with every secret shape in it replaced; everything else as it was.</summary>
    public static string RedactShapes(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Whole keys first, so no later shape matches inside one; a marker never matches again.
        string result = PrivateKey.Replace(text, match => Marker(match.Length));
        result = WebhookPath.Replace(result, match => match.Groups[1].Value + Marker(match.Groups[2].Length));
        result = UrlPassword.Replace(result, match => match.Groups[1].Value + Marker(match.Groups[2].Length));
        result = AuthorizationValue.Replace(result, match => IsMarker(match.Groups[2].Value)
            ? match.Value
            : match.Groups[1].Value + Marker(match.Groups[2].Length));
        result = SchemeCredential.Replace(result, match => match.Groups[1].Value + Marker(match.Groups[2].Length));
        result = JsonWebToken.Replace(result, match => Marker(match.Length));
        result = TelegramToken.Replace(result, match => match.Groups[1].Value + Marker(match.Groups[2].Length));
        return InlineSetting.Replace(result, match => Keep(match.Groups[2].Value) || IsMarker(match.Groups[3].Value)
            ? match.Value
            : match.Groups[1].Value + Quoted(match.Groups[3].Value));
    }

    /// <summary>
    ///     A text of lines such as a service manager's or a firewall's output: a line that sets a
    ///     secret name loses its whole value (spaces included), then every shape goes as in
    ///     <see cref="RedactShapes" />.
    /// </summary>
    public static string RedactText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string lines = SettingLine.Replace(text, match => Keep(match.Groups[2].Value) || IsMarker(match.Groups[3].Value)
            ? match.Value
            : match.Groups[1].Value + Marker(match.Groups[3].Length) + match.Value[(match.Groups[3].Index + match.Groups[3].Length - match.Index)..]);
        return RedactShapes(lines);
    }

    /// <summary>
    ///     One JSON document with the value of every secret name (everything under it, when it is an
    ///     object or a list) replaced, and the shapes taken out of every other string. The layout,
    ///     comments included, stays as it was, so a one-line document stays one line.
    /// </summary>
    /// <param name="text">The document.</param>
    /// <param name="redacted">What was replaced, for the bundle's manifest; null when nothing was.</param>
    /// <param name="unique">
    ///     Refuse a document in which one object names a property twice: which of the two a reader
    ///     takes is then a guess, and the copy must show what the sensor reads.
    /// </param>
    /// <exception cref="JsonException">The text is not one JSON document (or repeats a name when unique).</exception>
    public static string RedactJson(string text, out string? redacted, bool unique = true)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Parsed whole first, so a document that is not JSON throws before anything is replaced.
        using (JsonDocument.Parse(text, new JsonDocumentOptions
               {
                   AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip,
                   AllowDuplicateProperties = !unique,
               }))
        {
        }

        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        var reader = new Utf8JsonReader(utf8, ReaderOptions);
        var edits = new List<(int Start, int End, string Value)>();
        bool underSecretName = false;
        int secretDepth = -1;
        int count = 0;
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    // Inside a secret object or list every leaf is secret; names there decide nothing.
                    underSecretName = secretDepth < 0 && IsSecretName(reader.GetString()!);
                    break;
                case JsonTokenType.StartObject or JsonTokenType.StartArray:
                    if (underSecretName) secretDepth = reader.CurrentDepth;
                    underSecretName = false;
                    break;
                case JsonTokenType.EndObject or JsonTokenType.EndArray:
                    if (secretDepth == reader.CurrentDepth) secretDepth = -1;
                    break;
                case JsonTokenType.String or JsonTokenType.Number:
                    string value = reader.TokenType == JsonTokenType.String
                        ? reader.GetString()!
                        : Encoding.UTF8.GetString(reader.ValueSpan);
                    bool secret = underSecretName || secretDepth >= 0;
                    underSecretName = false;
                    // A number under a secret name becomes the marker's string; any other number
                    // stays as it was, since no shape is a bare number.
                    string replaced = secret ? Marker(value.Length) : RedactShapes(value);
                    if (secret || replaced != value)
                    {
                        edits.Add(((int)reader.TokenStartIndex, (int)reader.BytesConsumed,
                            "\"" + JsonEncodedText.Encode(replaced, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + "\""));
                        count++;
                    }

                    break;
                default:
                    underSecretName = false;
                    break;
            }
        }

        redacted = count == 0
            ? null
            : count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " secret value" : " secret values") + " redacted";
        if (count == 0) return text;
        var output = new StringBuilder(text.Length);
        int position = 0;
        foreach (var (start, end, replacement) in edits)
        {
            output.Append(Encoding.UTF8.GetString(utf8, position, start - position)).Append(replacement);
            position = end;
        }

        return output.Append(Encoding.UTF8.GetString(utf8, position, utf8.Length - position)).ToString();
    }

    private static bool IsSecretName(string name) =>
        Regex.IsMatch(name, "^" + SecretNamePattern + "$", Options, MatchTimeout) && !Keep(name);

    // password_file, tls_key_path, secrets_dir: where a secret is kept, not the secret.
    private static bool Keep(string name) =>
        name.EndsWith("file", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("path", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("dir", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("directory", StringComparison.OrdinalIgnoreCase);

    private static string Marker(int length) =>
        "[redacted: " + length.ToString(CultureInfo.InvariantCulture) + " chars]";

    private static bool IsMarker(string value) => value.TrimStart('"', '\'').StartsWith("[redacted:", StringComparison.Ordinal);

    // A quoted value keeps its quotes and counts only what is between them.
    private static string Quoted(string value) =>
        value.Length >= 2 && value[0] is '"' or '\'' && value[^1] == value[0]
            ? value[0] + Marker(value.Length - 2) + value[0]
            : Marker(value.Length);
}

using System.Globalization;
using System.Text;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// Plain-text rendering shared by the SMS and chat adapters so the two cannot
/// drift, and likewise the email body. Pure functions only: no clocks, no I/O.
///
/// Every string that ends up in a message crossed a machine the operator may
/// not have read, so nothing here is trusted. Control characters are holes in
/// the envelope (a line feed, or worse a carriage return, would let content
/// speak for the sender), so they are removed. Channel formatting still
/// escapes provider markup.
internal static class AlertText
{
    public const int TitleLimit = 200;
    public const int HostLimit = 100;
    public const int BodyLimit = 8000;
    public const int KeyLimit = 200;

    /// One line: control characters and whitespace folded to single spaces, so
    /// a hostile title cannot forge a second line.
    public static string OneLine(string? text)
    {
        // A null input yields an empty string; the builder is sized to the input because folding
        // never lengthens it.
        var builder = new StringBuilder((text ?? "").Length);
        var pending = false;
        foreach (var character in text ?? "")
        {
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                // A run of spaces or controls becomes one pending space, and only after visible
                // text, so leading and trailing runs vanish without a separate trim.
                pending = builder.Length > 0;
                continue;
            }
            if (pending) { builder.Append(' '); pending = false; }
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// A detail block: line feeds and tabs survive, everything else that is a
    /// control character does not.
    public static string CleanBody(string? text)
    {
        // Carriage returns are folded into line feeds before filtering, so a bare CR survives as a
        // line break rather than being dropped and joining two lines.
        var normalized = (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var filtered = new string(normalized
            .Where(character => character == '\t' || character == '\n' || !char.IsControl(character))
            .ToArray());
        // Trim runs before Clip so the 8000-character budget is spent on content, not surrounding
        // blank lines.
        return Clip(filtered.Trim(), BodyLimit);
    }

    /// Slack mrkdwn treats these three as control characters and nothing else.
    public static string SlackEscape(string text) => text
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);

    /// Markdown dialects interpret these punctuation marks, so untrusted text
    /// escapes them by prefixing a backslash. `html` turns angle brackets and
    /// ampersands into entities instead; without it angle brackets are
    /// backslash-escaped as well.
    public static string MarkdownEscape(string text, bool html)
    {
        var builder = new StringBuilder(text.Length + 16);
        foreach (var character in text)
        {
            switch (character)
            {
                // The html cases must stay above the shared case: a switch takes the first
                // matching arm, so moving them down would backslash-escape these characters even
                // in html mode.
                case '<' when html: builder.Append("&lt;"); break;
                case '>' when html: builder.Append("&gt;"); break;
                case '&' when html: builder.Append("&amp;"); break;
                case '\\' or '`' or '*' or '_' or '~' or '|' or '[' or ']' or '(' or ')' or '#' or '<' or '>':
                    builder.Append('\\').Append(character);
                    break;
                default: builder.Append(character); break;
            }
        }
        return builder.ToString();
    }

    public static string Clip(string text, int limit)
    {
        if (text.Length <= limit) return text;
        // Three characters are reserved for the ellipsis, so the result never exceeds the limit.
        // For a limit of 10 and a 12-character text, 7 characters are kept plus "...".
        var cut = limit - 3;
        // When the last kept character is a high surrogate, cutting one earlier drops the whole
        // pair instead of leaving half of it.
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--; // never split a pair
        return text[..cut].TrimEnd() + "...";
    }

    /// Uppercase operator-facing name for a severity, matching the mail
    /// subject so the transports read the same way.
    public static string Level(Severity severity) => SeverityNames.ToWire(severity).ToUpperInvariant();

    /// "CRITICAL: title" for one event; combined messages render their own
    /// parts instead of calling this.
    public static string Line(AlertMessage message) =>
        message.Kind == "cap_notice" ? message.Title : Level(message.Severity) + ": " + message.Title;

    /// Local time with the zone offset. An unresolvable zone reports UTC
    /// explicitly rather than passing RFC 3339 off as local.
    public static string Time(DateTimeOffset at, TimeZoneInfo? zone)
    {
        var utc = at.ToUniversalTime();
        // A zone with zero base offset and no daylight saving behaves as UTC, so it is labelled
        // "UTC" rather than given a "(UTC+00:00)" suffix.
        if (zone is null || (zone.BaseUtcOffset == TimeSpan.Zero && !zone.SupportsDaylightSavingTime))
            return utc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        var offset = local.Offset;
        return local.ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture)
            + " (UTC" + (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture) + ")";
    }

    /// One SMS part: "LansaVio CRITICAL: title" for one event, and a compact
    /// LansaVio: roll-up with one hyphen bullet per event.
    public static string Sms(AlertMessage message, int limit)
    {
        if (!message.IsCombined) return Clip("LansaVio " + Line(message), limit);
        var builder = new StringBuilder("LansaVio: ").Append(message.Title);
        // Each part is one line, but the whole roll-up is clipped to one SMS limit, so later parts
        // may be cut off.
        foreach (var part in message.Parts) builder.Append("\n- ").Append(Line(part));
        return Clip(builder.ToString(), limit);
    }

    /// The email body. A combined message gets its numbered detail block.
    public static string Plain(AlertMessage message, TimeZoneInfo? zone)
    {
        if (message.IsCombined) return message.Title + "\n\n" + CombinedBody(message.Parts, zone) + "\n";
        var builder = new StringBuilder();
        builder.Append(message.Title).Append("\n\n");
        if (message.Body.Length > 0) builder.Append(message.Body).Append("\n\n");
        builder.Append("Host: ").Append(message.Host).Append('\n');
        builder.Append("Severity: ").Append(SeverityNames.ToWire(message.Severity)).Append('\n');
        builder.Append("Kind: ").Append(message.Kind).Append('\n');
        builder.Append("Time: ").Append(Time(message.At, zone)).Append('\n');
        return builder.ToString();
    }

    /// The numbered per-event detail block (event number, title, host and
    /// time, then each body line indented). Cap notices fold in unnumbered.
    public static string CombinedBody(IReadOnlyList<AlertMessage> parts, TimeZoneInfo? zone)
    {
        var builder = new StringBuilder();
        var number = 0;
        foreach (var part in parts)
        {
            if (builder.Length > 0) builder.Append("\n\n");
            // Cap notices do not increment the counter, so the numbering counts only real events.
            if (part.Kind == "cap_notice") { builder.Append(part.Title); continue; }
            number++;
            builder.Append(number.ToString(CultureInfo.InvariantCulture)).Append(". ")
                .Append(Line(part)).Append('\n');
            builder.Append("   Host: ").Append(part.Host).Append(", ").Append(Time(part.At, zone));
            foreach (var line in part.Body.Length > 0 ? part.Body.Split('\n') : Array.Empty<string>())
                builder.Append("\n   ").Append(line);
        }
        // The 32000 cap bounds the email body even when many parts are combined.
        return Clip(builder.ToString(), 32000);
    }

    /// Chat text: severity-led first line, follow-up detail lines joined by
    /// the platform line break the caller passes.
    public static string Chat(AlertMessage message, string lineBreak, int limit)
    {
        var builder = new StringBuilder("[LansaVio] ");
        if (message.IsCombined)
        {
            builder.Append(message.Title);
            foreach (var part in message.Parts) builder.Append(lineBreak).Append("- ").Append(Line(part));
        }
        else
        {
            builder.Append(Line(message));
            foreach (var line in message.Body.Length > 0 ? message.Body.Split('\n') : Array.Empty<string>())
                builder.Append(lineBreak).Append(line);
        }
        return Clip(builder.ToString(), limit);
    }
}

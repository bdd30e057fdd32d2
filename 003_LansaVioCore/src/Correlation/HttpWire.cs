/*
 * Reads and parses bounded HTTP/1.1 heads and bodies over a stream. ReadHeadAsync fills a fixed 16
 * KiB buffer until the blank line that ends the head, splits the start line from the headers and
 * keeps any body bytes read past the head as Leftover. StatusCode parses a response start line.
 * ReadResponseBodyAsync picks the body length from the Head's headers and hands it, with the
 * Leftover, to ReadUpToAsync, which reads the rest from the stream.
 */
using System.Globalization;
using System.Net.Security;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

/// <summary>
/// Bounded HTTP/1.1 head handling shared by the mTLS listener and the agent
/// client: the listener reads one short content-length
/// request, the client one connection-close response. Both reject oversized
/// heads and header lines with leading or embedded whitespace.
/// </summary>
internal static class HttpWire
{
    internal const int MaxHeadBytes = 16 * 1024;
    internal const int MaxHeaders = 100;

    internal static async Task<Head> ReadHeadAsync(Stream stream, CancellationToken token)
    {
        byte[] buffer = new byte[MaxHeadBytes];
        int filled = 0;
        int terminator;
        int searchFrom;
        do
        {
            if (filled == buffer.Length)
                throw new CorrelationException("HTTP header block exceeds its bound");
            int read = await stream.ReadAsync(buffer.AsMemory(filled), token).ConfigureAwait(false);
            if (read == 0)
                throw new CorrelationException("connection closed before the HTTP header block ended");
            // Going back three bytes finds a terminator split across reads: if one read ends with
            // "\r\n\r" at filled 100, the next search starts at 97 and finds it at 98.
            searchFrom = Math.Max(0, filled - 3);
            filled += read;
            terminator = buffer.AsSpan(searchFrom, filled - searchFrom).IndexOf("\r\n\r\n"u8);
        }
        while (terminator < 0);
        terminator += searchFrom;
        // Latin1 maps each byte to one char, so any byte sequence decodes and no header bytes are
        // lost or merged.
        string[] lines = System.Text.Encoding.Latin1.GetString(buffer, 0, terminator).Split("\r\n");
        // The first line is the start line, so only the remaining lines count against MaxHeaders.
        if (lines.Length - 1 > MaxHeaders)
            throw new CorrelationException("too many HTTP headers");
        List<KeyValuePair<string, string>> headers = new(lines.Length - 1);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':', StringComparison.Ordinal);
            // A colon at position 0 means an empty name; leading whitespace or any space or tab
            // inside the name is refused, while the value is trimmed of spaces and tabs.
            if (colon <= 0 || line[0] == ' ' || line[0] == '\t'
                || line.AsSpan(0, colon).ContainsAny(" \t"))
                throw new CorrelationException("malformed HTTP header line");
            headers.Add(new KeyValuePair<string, string>(
                line[..colon], line[(colon + 1)..].Trim(' ', '\t')));
        }
        // Bytes read after "\r\n\r\n" belong to the body and are passed on as Leftover.
        return new Head(lines[0], headers,
            buffer.AsSpan(terminator + 4, filled - terminator - 4).ToArray());
    }

    internal static int StatusCode(string startLine)
    {
        string[] parts = startLine.Split(' ', 3);
        // Needs an HTTP/1.x version and a three-character code; NumberStyles.None rules out signs
        // and spaces, so "HTTP/1.1 200 OK" yields 200.
        if (parts.Length < 2 || !parts[0].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || parts[1].Length != 3
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int code))
            throw new CorrelationException("malformed HTTP status line");
        return code;
    }

    /// <summary>
    /// Honest response reading: only Content-Length framing, capped at
    /// <paramref name="maximum"/> (when absent, connection-close until the cap).
    /// </summary>
    internal static async Task<byte[]> ReadResponseBodyAsync(
        Stream stream, Head head, int maximum, CancellationToken token)
    {
        if (head.Values("Transfer-Encoding").Count != 0)
            throw new CorrelationException("unsupported HTTP response framing");
        List<string> lengths = head.Values("Content-Length");
        int count;
        // With no Content-Length the body runs until the connection closes, up to maximum; a
        // single declared length is capped, e.g. 5000 against maximum 4096 reads 4096. Several
        // lengths or a non-numeric one are rejected.
        if (lengths.Count == 0)
            count = maximum;
        else if (lengths.Count == 1
            && long.TryParse(lengths[0], NumberStyles.None, CultureInfo.InvariantCulture, out long declared))
            count = (int)Math.Min(declared, maximum);
        else
            throw new CorrelationException("malformed HTTP Content-Length");
        return await ReadUpToAsync(stream, head.Leftover, count, token).ConfigureAwait(false);
    }

    internal static async Task<byte[]> ReadUpToAsync(
        Stream stream, byte[] leftover, int count, CancellationToken token)
    {
        byte[] result = new byte[count];
        // Leftover bytes beyond count are dropped; the stream is read only for what remains.
        int filled = Math.Min(leftover.Length, count);
        leftover.AsSpan(0, filled).CopyTo(result);
        while (filled < count)
        {
            int read = await stream.ReadAsync(result.AsMemory(filled), token).ConfigureAwait(false);
            // An early close is not an error: with count 10, 4 leftover bytes and 3 more read
            // before end of stream, a 7-byte array comes back.
            if (read == 0)
                break;
            filled += read;
        }
        return filled == count ? result : result.AsSpan(0, filled).ToArray();
    }

    internal sealed class Head
    {
        internal Head(string startLine, List<KeyValuePair<string, string>> headers, byte[] leftover)
        {
            StartLine = startLine;
            Headers = headers;
            Leftover = leftover;
        }

        internal string StartLine { get; }
        internal List<KeyValuePair<string, string>> Headers { get; }
        internal byte[] Leftover { get; }

        /// <summary>The request target of a request's start line (<c>POST /v1/correlation HTTP/1.1</c>), query
        /// included; empty when the line has not three parts.</summary>
        internal string Target => StartLine.Split(' ') is [_, var target, _] ? target : "";

        /// <summary>
        /// Header names match case-insensitively, and repeated headers come back in arrival order,
        /// which lets callers detect duplicates.
        /// </summary>
        internal List<string> Values(string name) =>
            Headers.Where(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                .Select(header => header.Value).ToList();
    }
}

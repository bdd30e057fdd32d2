using System.Security.Cryptography;
using System.Text;

namespace LansaVio.Platform.Linux;

/// <summary>
/// Reads a plain log file on from where the last read stopped. logrotate moves the file aside (<c>auth.log.1</c>,
/// <c>secure-20240107</c>) and starts a new one, or copies it aside and empties it; either way the file under the
/// name no longer begins with the line it began with, so the rest of the old file is read from its new name
/// before the new file is read from its start.
/// </summary>
public static class AuthLogTail
{
    /// <summary>The most read from one file in one call; a longer backlog is read on in the next cycles.</summary>
    private const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>How much of the start of a file its fingerprint covers, at most.</summary>
    private const int FingerprintBytes = 4096;

    /// <summary>
    /// The whole lines added to <paramref name="path" /> since <paramref name="position" />, which is moved on past
    /// them. A file not read before (<paramref name="name" /> differs from <see cref="LogPosition.File" />) is
    /// taken from its end: what it held before the sensor looked is history, not news.
    /// </summary>
    public static IReadOnlyList<string> Read(string path, string name, LogPosition position)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(position);
        using var stream = Open(path);
        var fingerprint = Fingerprint(stream);
        if (position.File != name)
        {
            position.File = name;
            position.Offset = stream.Length;
            position.Fingerprint = fingerprint;
            return [];
        }
        var lines = new List<string>();
        // A file shorter than the offset was emptied, and one whose first line changed is another file; a
        // fingerprint not taken yet (the first line was still being written) cannot tell, so only the length does.
        if (stream.Length < position.Offset || (position.Fingerprint is not null && fingerprint != position.Fingerprint))
        {
            if (position.Fingerprint is not null && Rotated(path, position.Fingerprint) is { } previous)
            {
                using var old = Open(previous);
                ReadLines(old, position.Offset, lines, true);
            }
            position.Offset = 0;
        }
        position.Offset = ReadLines(stream, position.Offset, lines, false);
        position.Fingerprint = fingerprint;
        return lines;
    }

    private static FileStream Open(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);

    /// <summary>
    /// Reads the lines from <paramref name="offset" /> into <paramref name="lines" /> and returns the offset after
    /// the last one taken. A last line without its line end is still being written and is left for the next read,
    /// unless <paramref name="finished" /> says nothing more will be added to the file.
    /// </summary>
    private static long ReadLines(FileStream stream, long offset, List<string> lines, bool finished)
    {
        if (offset >= stream.Length)
            return offset;
        stream.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[(int)Math.Min(MaxBytes, stream.Length - offset)];
        var filled = 0;
        int read;
        while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
            filled += read;
        var end = Array.LastIndexOf(buffer, (byte)'\n', Math.Max(0, filled - 1), filled);
        // A full buffer with no line end in it is one overlong line: it is taken as it is, or it would block the file.
        var take = finished || (end < 0 && filled == MaxBytes) ? filled : end + 1;
        var start = 0;
        while (start < take)
        {
            var stop = Array.IndexOf(buffer, (byte)'\n', start, take - start);
            var length = (stop < 0 ? take : stop) - start;
            lines.Add(Encoding.UTF8.GetString(buffer, start, length).TrimEnd('\r'));
            start += length + 1;
        }
        return offset + take;
    }

    /// <summary>
    /// The SHA-256 of the file's first line (at most <see cref="FingerprintBytes" /> of it), or null while the
    /// first line is not whole yet.
    /// </summary>
    private static string? Fingerprint(FileStream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        var head = new byte[(int)Math.Min(FingerprintBytes, stream.Length)];
        var filled = 0;
        int read;
        while (filled < head.Length && (read = stream.Read(head, filled, head.Length - filled)) > 0)
            filled += read;
        var end = Array.IndexOf(head, (byte)'\n', 0, filled);
        if (end < 0 && filled < FingerprintBytes)
            return null;
        return Convert.ToHexStringLower(SHA256.HashData(head.AsSpan(0, end < 0 ? filled : end + 1)));
    }

    /// <summary>Where logrotate put the file that had this fingerprint, or null when it is nowhere to be read.</summary>
    private static string? Rotated(string path, string fingerprint)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return null;
        var name = Path.GetFileName(path);
        // The numbered name first (Debian), then dated ones (Red Hat), newest first; compressed copies are left.
        var candidates = new List<string> { path + ".1", path + ".0" };
        try
        {
            candidates.AddRange(new DirectoryInfo(directory).EnumerateFiles(name + "-*")
                .Where(file => !file.Name.EndsWith(".gz", StringComparison.Ordinal) && !file.Name.EndsWith(".xz", StringComparison.Ordinal)
                               && !file.Name.EndsWith(".bz2", StringComparison.Ordinal) && !file.Name.EndsWith(".zst", StringComparison.Ordinal))
                .OrderByDescending(file => file.LastWriteTimeUtc).Select(file => file.FullName));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        foreach (var candidate in candidates)
        {
            try
            {
                if (!System.IO.File.Exists(candidate))
                    continue;
                using var stream = Open(candidate);
                if (Fingerprint(stream) == fingerprint)
                    return candidate;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }
}

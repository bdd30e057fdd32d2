namespace LansaVio.Platform.Linux;

/// <summary>
/// Where reading the host's log stopped, kept in <c>linux/logs.json</c> through <see cref="LinuxState" /> so that
/// a restart reads on instead of reading again: the journal's cursor, or the log file, how far into it, and the
/// fingerprint that tells that file apart from the one that replaces it at rotation.
/// </summary>
public sealed class LogPosition
{
    /// <summary>The journal cursor of the last entry read.</summary>
    public string? Cursor { get; set; }

    /// <summary>The log file being read, as the settings name it.</summary>
    public string? File { get; set; }

    /// <summary>The byte offset in <see cref="File" /> up to which every whole line has been read.</summary>
    public long Offset { get; set; }

    /// <summary>The SHA-256 of the file's first line, which names the file through a rotation; null while it has none.</summary>
    public string? Fingerprint { get; set; }
}

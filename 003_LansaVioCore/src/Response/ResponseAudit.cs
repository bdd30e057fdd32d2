using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Response;

/// <summary>
/// The rotated log that justifies every verdict of lansaviod: why a block was
/// requested, what was decided and who by — and why one was not.
/// </summary>
/// <remarks>
/// One JSON object per line, rotation at <see cref="MaxBytes"/> by default with a single
/// standby file, and a failure to write is counted in <see cref="Errors"/> rather than
/// lost.
/// </remarks>
public sealed class ResponseAudit
{
    /// <summary>
    /// 4 MiB per file is the default limit for rotation.
    /// </summary>
    public const long MaxBytes = 4 * 1024 * 1024;

    private static readonly UTF8Encoding NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string path;
    private readonly string previous;
    private readonly long maxBytes;

    /// <summary>Prepares the log of the given directory.</summary>
    /// <param name="directory">Directory — typically <c>/var/lib/lansaviod/response</c>.</param>
    /// <param name="maxBytes">The limit for rotation, at least 1 kB.</param>
    public ResponseAudit(string directory, long maxBytes = MaxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024);
        this.maxBytes = maxBytes;
        path = Path.Combine(directory, "audit.jsonl");
        previous = Path.Combine(directory, "audit.1.jsonl");
    }

    /// <summary>The path of the current file — for the "audit" block of status.</summary>
    public string FilePath => path;

    /// <summary>How many events have not been transcribed since the start.</summary>
    public long Errors { get; private set; }

    /// <summary>Transcribes an event as one JSON object with its keys in ordinal order.</summary>
    /// <param name="at">The instant: the UTC form is what is transcribed.</param>
    /// <param name="action">What has been decided.</param>
    /// <param name="fields">The rest of the event. The null value is not transcribed.</param>
    /// <remarks>
    /// Never throws: an I/O failure only adds to <see cref="Errors"/>, so the path of a
    /// block request is never torn apart by an audit that cannot write.
    /// </remarks>
    public void Write(DateTimeOffset at, string action, IReadOnlyDictionary<string, object?> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // The keys are kept in ordinal order so that every line reads and greps alike.
        var record = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["at"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["action"] = action,
        };
        // Fields can overwrite "at" and "action", since the indexer assignment replaces the
        // existing keys.
        foreach (var (key, value) in fields)
            if (value is not null)
                record[key] = value;
        // The newline is appended after serialization; the default serializer escapes control
        // characters, so one event always stays on one line.
        var line = JsonSerializer.Serialize(record) + "\n";
        try
        {
            var info = new FileInfo(path);
            // Rotation happens before the append, so the current file stays within the limit
            // unless a single line is larger than the limit by itself. For example, with a 1024
            // limit, 1000 existing plus a 40-character line rotates first.
            if (info.Exists && info.Length + line.Length > maxBytes)
                // A single standby file: the older one is overwritten.
                File.Move(path, previous, overwrite: true);
            // Appending opens and closes the file for each event, so a file that was moved aside
            // is recreated on the next write.
            File.AppendAllText(path, line, NoBom);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The event itself is dropped; only the count records that it was lost.
            Errors++;
        }
    }
}

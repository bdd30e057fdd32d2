using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;

namespace LansaVio.Agent;

// The findings this host itself made, kept on the host in two places. The first is a capped JSONL
// file under its state root. The second, where a writer for it is given, is the event log. Neither
// depends on a network or a server. In the event log each finding is event 1000 + its severity
// (900/901 when the agent starts and stops). The file holds the whole record, chained: each entry
// is sealed with the hash of the one before it and a sequence number. Failures to keep a finding
// are written to the agent's own log.
public sealed class LocalFindingsLog
{
    public const int RecentLimit = 20;
    public const long DefaultMaxBytes = 4 * 1024 * 1024;
    public const string EventLogName = "LansaVio";
    public const int StartedEventId = 900;
    public const int StoppedEventId = 901;
    private const int TailBytes = 256 * 1024;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string sensorId;
    private readonly string path;
    private readonly string previousPath;
    private readonly long maxBytes;
    private readonly Action<int, Severity, string>? writeEvent;
    private readonly AgentLog log;

    private readonly object gate = new();
    private readonly List<LocalFinding> recent = [];
    private long chainSeq;
    private string chainHead = FindingsChain.Genesis;

    /// <summary>Whether the most recent finding was kept in at least one place.</summary>
    public bool Ready { get; private set; } = true;

    public LocalFindingsLog(
        string stateDirectory,
        string sensorId,
        AgentLog log,
        Action<int, Severity, string>? writeEvent,
        long maxBytes = DefaultMaxBytes)
    {
        ArgumentNullException.ThrowIfNull(stateDirectory);
        ArgumentNullException.ThrowIfNull(sensorId);
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.sensorId = sensorId;
        this.writeEvent = writeEvent;
        this.maxBytes = maxBytes;

        var directory = Path.Combine(stateDirectory, "findings");
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "findings.jsonl");
        previousPath = Path.Combine(directory, "findings.1.jsonl");

        // The recent listing warms from the tails of the rolled-over and the live file, newest first.
        recent.AddRange(ReadTail(previousPath).Concat(ReadTail(path)).Reverse().Take(RecentLimit));

        // The chain resumes from whichever file most recently carried it: the live tail if it has
        // an entry, otherwise the one just rolled over.
        var head = FindingsChain.Head(path) ?? FindingsChain.Head(previousPath) ?? (0, FindingsChain.Genesis);
        chainSeq = head.Seq;
        chainHead = head.Hash;
    }

    /// <summary>The last chain entry recorded here: its sequence number and hash.</summary>
    public (long Seq, string Head) Chain
    {
        get { lock (gate) { return (chainSeq, chainHead); } }
    }

    public string FilePath => path;

    public bool WritesEventLog => writeEvent is not null;

    /// <summary>Findings this process recorded.</summary>
    public long Logged { get; private set; }

    /// <summary>The recent findings, newest first, capped at <see cref="RecentLimit"/>, including those
    /// read back from the files at start; the file itself stays the whole record.</summary>
    public IReadOnlyList<LocalFinding> Recent
    {
        get { lock (gate) { return recent.ToArray(); } }
    }

    /// <summary>When the most recent finding was kept here, or null before the first one.</summary>
    public DateTimeOffset? LastFindingUtc
    {
        get { lock (gate) { return recent.Count == 0 ? null : recent[0].LoggedUtc; } }
    }

    /// <summary>How many findings this process failed to keep fully in every place; each failure is also
    /// written to the agent's log.</summary>
    public long Failures { get; private set; }

    /// <summary>Why the most recent of them failed, or null while none has.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Severity maps to event IDs from 1000 up, which keeps them clear of the 900 and 901 lifecycle
    /// IDs.
    /// </summary>
    public static int EventIdFor(Severity severity) => 1000 + (int)severity;

    /// <summary>Keep a finding in the file and, where configured, the event log. Returns whether at least
    /// one of them took it.</summary>
    public bool Record(Detection detection, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(detection);

        var finding = new LocalFinding(
            (now ?? DateTimeOffset.UtcNow),
            detection.ObservedAt,
            detection.Severity,
            detection.Category,
            detection.Summary,
            detection.EventId,
            detection.Evidence);

        var failures = new List<string>();
        var kept = false;

        try
        {
            Append(finding);
            kept = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add("file: " + ex.GetType().Name);
        }

        if (writeEvent is not null)
        {
            try
            {
                writeEvent(EventIdFor(detection.Severity), detection.Severity, Message(finding));
                // One successful sink is enough to count as kept. Failures still goes up when the
                // other sink fails.
                kept = true;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                failures.Add("event log: " + ex.GetType().Name);
            }
        }

        lock (gate)
        {
            // The finding goes into the recent list even when neither place kept it, so Recent and
            // LastFindingUtc still show it. Ready tells whether it was kept.
            recent.Insert(0, finding);
            if (recent.Count > RecentLimit)
            {
                recent.RemoveRange(RecentLimit, recent.Count - RecentLimit);
            }

            Logged++;
            // Ready tracks only the latest finding. One success clears an earlier failure, while
            // Failures and LastError stay as they are.
            Ready = kept;
            if (failures.Count > 0)
            {
                Failures++;
                LastError = string.Join("; ", failures);
            }
        }

        if (failures.Count > 0)
        {
            // The agent log is written outside the lock so that a slow log never holds up readers
            // of Recent or Chain.
            log.Write("local finding not fully kept: " + string.Join("; ", failures));
        }

        return kept;
    }

    /// <summary>Agent lifecycle notes, written to the event log when one is configured.</summary>
    public void Note(int eventId, string message)
    {
        if (writeEvent is null)
        {
            return;
        }

        try
        {
            // Lifecycle notes use Severity.Info and leave Failures and Ready untouched.
            writeEvent(eventId, Severity.Info, message);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.Write("event log note not written: " + ex.GetType().Name);
        }
    }

    public string Message(LocalFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);

        var builder = new StringBuilder();
        builder.Append("LansaVio finding (").Append(SeverityNames.ToWire(finding.Severity)).Append("): ")
            .Append(finding.Summary).Append("\r\n\r\n");
        builder.Append("Category: ").Append(finding.Category).Append("\r\n");

        var rule = Evidence(finding, "rule");
        if (rule is not null)
        {
            builder.Append("Rule: ").Append(rule).Append("\r\n");
        }

        builder.Append("Observed (UTC): ").Append(finding.ObservedAt).Append("\r\n");

        var channel = Evidence(finding, "channel");
        if (channel is not null)
        {
            builder.Append("Source event: ").Append(channel);
            var eventId = Evidence(finding, "event_id");
            if (eventId is not null)
            {
                builder.Append(", event ").Append(eventId);
            }

            var record = Evidence(finding, "record_id");
            if (record is not null)
            {
                builder.Append(", record ").Append(record);
            }

            builder.Append("\r\n");
        }

        builder.Append("Sensor: ").Append(sensorId).Append("\r\n");
        builder.Append("Finding id: ").Append(finding.Id).Append("\r\n");
        // The message names the file path so that a reader of the event log can find the full
        // record.
        builder.Append("Also kept in: ").Append(path);

        return builder.ToString();
    }

    private static string? Evidence(LocalFinding finding, string name)
    {
        if (!finding.Evidence.TryGetValue(name, out var value) || value is null)
        {
            return null;
        }

        // Invariant culture keeps numbers in the message free of local formatting.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private void Append(LocalFinding finding)
    {
        lock (gate)
        {
            // The entry is sealed with the next sequence number and the current head, but both
            // advance only after the bytes are flushed, so an entry that failed to write never
            // moves the chain forward.
            var (bytes, head) = FindingsChain.Seal(finding.ToRecord(sensorId), chainSeq + 1, chainHead);
            // A roll happens only when the live file exists and this entry plus its newline would
            // pass the cap, so an empty file always takes its first entry, even one larger than
            // maxBytes on its own. The cap limits each file, and at most two files are kept.
            if (File.Exists(path) && new FileInfo(path).Length + bytes.Length + 1 > maxBytes)
            {
                // One rolled-over file, overwritten next time: the findings are the host's record of what
                // happened, not an audit archive.
                File.Move(path, previousPath, overwrite: true);
            }

            // FileShare.Read lets readers, including ReadTail in another instance, open the file
            // while it is being appended.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            stream.Write(bytes);
            stream.WriteByte((byte)'\n');
            // The entry is flushed to disk before Record counts it as kept, so a finding reported
            // as kept is not lost from the OS cache on a crash.
            stream.Flush(flushToDisk: true);

            // The chain runs on across a roll-over: the new live file continues the sequence
            // numbers and hashes that the rolled-over file ended with.
            chainSeq++;
            chainHead = head;
        }
    }

    /// <summary>The last <see cref="TailBytes"/> worth of a file's entries: enough to remember the
    /// host's recent findings through a restart without loading a file that might be large.</summary>
    private static List<LocalFinding> ReadTail(string file)
    {
        var found = new List<LocalFinding>();
        if (!File.Exists(file))
        {
            return found;
        }

        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 256 KiB is read. With a 4 MiB file that means seeking to byte
            // 4,194,304 − 262,144 = 3,932,160.
            var start = Math.Max(0, stream.Length - TailBytes);
            stream.Seek(start, SeekOrigin.Begin);
            var block = new byte[stream.Length - start];
            stream.ReadExactly(block);

            var lines = Encoding.UTF8.GetString(block).Split('\n');
            // When the read starts partway through the file, its first line is almost always cut
            // off, so it is skipped and not parsed as a broken entry.
            foreach (var line in start > 0 ? lines.Skip(1) : lines)
            {
                if (TryParse(line, out var finding))
                {
                    found.Add(finding);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory recent list is a convenience; a file that cannot be read here is left as it is.
        }

        return found;
    }

    private static bool TryParse(string line, [NotNullWhen(true)] out LocalFinding? finding)
    {
        finding = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            var loggedUtc = DateTimeOffset.Parse(
                root.GetProperty("logged_utc").GetString()!, CultureInfo.InvariantCulture);
            var observed = root.GetProperty("observed_at").GetString();
            var severity = SeverityNames.Parse(root.GetProperty("severity").GetString());
            var category = root.GetProperty("category").GetString();
            var summary = root.GetProperty("summary").GetString();
            var id = root.GetProperty("id").GetString();

            // Evidence is not read back, so findings restored at start carry an empty evidence
            // map, and Message shows no rule or source event line for them.
            finding = new LocalFinding(loggedUtc, observed, severity, category, summary, id,
                new Dictionary<string, object?>(StringComparer.Ordinal));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException
            or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }
}

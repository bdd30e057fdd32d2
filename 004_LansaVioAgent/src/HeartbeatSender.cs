using System.Globalization;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>One restart notice as the node heartbeat carries it.</summary>
public sealed record HeartbeatNotice(string EventId, string Category, string Severity, string ObservedAt, string Summary);

/// <summary>
/// The node heartbeat: every interval the configured command (a program and its arguments, no
/// shell) runs with the heartbeat document on its standard input, and exit code 0 counts as the
/// server's answer. Restart notices queued between heartbeats ride along until a heartbeat that
/// carried them succeeds; they and the last answer are kept in <see cref="StateFileName"/>, so a
/// restart loses neither.
/// </summary>
public sealed class HeartbeatSender
{
    private const string StateFileName = "heartbeat.json";
    private const string StateSchema = "lansavio.heartbeat.v1";

    /// <summary>The most notices kept waiting; the oldest go first.</summary>
    private const int MaxQueued = 64;

    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    private readonly IReadOnlyList<string> command;
    private readonly TimeSpan every;
    private readonly string statePath;
    private readonly object gate = new();
    private readonly object fileGate = new();
    private readonly List<HeartbeatNotice> queue = [];
    private Task? running;
    private DateTimeOffset? lastStart;
    private DateTimeOffset? lastOk;
    private int failures;
    private string? lastError;

    public HeartbeatSender(IReadOnlyList<string> command, int everySeconds, string stateDirectory)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (command.Count == 0) throw new ArgumentException("the heartbeat command names no program", nameof(command));
        ArgumentOutOfRangeException.ThrowIfLessThan(everySeconds, 1);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        this.command = command;
        every = TimeSpan.FromSeconds(everySeconds);
        Directory.CreateDirectory(stateDirectory);
        statePath = Path.Combine(stateDirectory, StateFileName);
        LoadState();
    }

    /// <summary>When a heartbeat last succeeded, null before the first.</summary>
    public DateTimeOffset? LastOk { get { lock (gate) return lastOk; } }

    /// <summary>Heartbeats failed in a row since the last success.</summary>
    public int Failures { get { lock (gate) return failures; } }

    public string? LastError { get { lock (gate) return lastError; } }

    /// <summary>True when no heartbeat is running and the interval has passed since the last start.</summary>
    public bool Due(DateTimeOffset now)
    {
        lock (gate)
            return running is not { IsCompleted: false } && (lastStart is not { } started || now - started >= every);
    }

    /// <summary>Queues a finding for the next heartbeat; one already queued (same event id) is not queued twice.</summary>
    public void Enqueue(Detection detection)
    {
        ArgumentNullException.ThrowIfNull(detection);
        lock (gate)
        {
            if (queue.Exists(notice => notice.EventId == detection.EventId)) return;
            queue.Add(new HeartbeatNotice(detection.EventId, detection.Category, detection.Severity.ToWire(),
                detection.ObservedAt, detection.Summary));
            if (queue.Count > MaxQueued) queue.RemoveRange(0, queue.Count - MaxQueued);
        }
        SaveState();
    }

    /// <summary>
    /// Starts one heartbeat off the caller's thread: <paramref name="payload"/> builds the document from
    /// the notices queued now, the command gets it on its standard input, and the notices it carried
    /// leave the queue only when the command succeeds. The command may run for one interval at most.
    /// </summary>
    public void Start(Func<IReadOnlyList<HeartbeatNotice>, byte[]> payload, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(payload);
        List<HeartbeatNotice> carried;
        lock (gate)
        {
            if (running is { IsCompleted: false }) return;
            lastStart = now;
            carried = queue.ToList();
            running = Task.Run(() => SendAsync(payload, carried, token), CancellationToken.None);
        }
    }

    /// <summary>Waits up to the limit for a heartbeat in flight.</summary>
    public void Wait(TimeSpan limit)
    {
        Task? task;
        lock (gate) task = running;
        try { task?.Wait(limit); }
        catch (AggregateException) { }
    }

    public object Status()
    {
        lock (gate)
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["program"] = Path.GetFileName(command[0]),
                ["every_seconds"] = (int)every.TotalSeconds,
                ["last_ok_utc"] = lastOk?.ToString("o", CultureInfo.InvariantCulture),
                ["last_attempt_utc"] = lastStart?.ToString("o", CultureInfo.InvariantCulture),
                ["failures"] = failures,
                ["last_error"] = lastError,
                ["queued_notices"] = queue.Count,
            };
    }

    private async Task SendAsync(Func<IReadOnlyList<HeartbeatNotice>, byte[]> payload, List<HeartbeatNotice> carried,
        CancellationToken token)
    {
        string? error;
        try
        {
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
            bounded.CancelAfter(every);
            var document = Encoding.UTF8.GetString(payload(carried));
            var result = await ProcessCommandRunner.Default.RunAsync(command[0], command.Skip(1).ToList(), document, bounded.Token)
                .ConfigureAwait(false);
            error = result.ExitCode == 0 ? null : result.Describe();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The sensor is stopping: neither an answer nor a failure.
            return;
        }
        catch (Exception exception)
        {
            error = exception is OperationCanceledException
                ? "no answer within " + ((int)every.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " seconds"
                : exception.GetType().Name + ": " + exception.Message;
        }
        lock (gate)
        {
            if (error is null)
            {
                lastOk = DateTimeOffset.UtcNow;
                failures = 0;
                lastError = null;
                queue.RemoveAll(notice => carried.Exists(sent => sent.EventId == notice.EventId));
            }
            else
            {
                failures++;
                lastError = error.Length > 300 ? error[..300] : error;
            }
        }
        SaveState();
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(statePath)) return;
            using var document = JsonDocument.Parse(File.ReadAllBytes(statePath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String
                || schema.GetString() != StateSchema)
                return;
            if (root.TryGetProperty("last_ok_utc", out var ok) && ok.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(ok.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                lastOk = at;
            if (root.TryGetProperty("notices", out var notices) && notices.ValueKind == JsonValueKind.Array)
                foreach (var notice in notices.EnumerateArray().TakeLast(MaxQueued))
                    if (notice.Deserialize<HeartbeatNotice>() is { EventId: not null, Category: not null, Severity: not null, ObservedAt: not null, Summary: not null } read)
                        queue.Add(read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A damaged state file starts the queue empty; the notices are raised again by their source.
        }
    }

    private void SaveState()
    {
        byte[] content;
        lock (gate)
            content = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["schema"] = StateSchema,
                ["last_ok_utc"] = lastOk?.ToString("o", CultureInfo.InvariantCulture),
                ["notices"] = queue.ToArray(),
            }, Compact);
        try
        {
            lock (fileGate)
            {
                File.WriteAllBytes(statePath + ".tmp", content);
                File.Move(statePath + ".tmp", statePath, overwrite: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The queue still lives in memory; the next change tries the write again.
        }
    }
}

/*
 * Runs kernel event tracing from inside the firewall helper and turns the events into detections
 * for the agent to upload. The first call to Poll starts the monitor. Each poll then drains
 * events: connection events go to the beacon detector and all other events go to the rule set. The
 * resulting detections are queued, and the poll returns JSON holding the monitor's state, its
 * event count, the queue length and up to three queued findings. The static Parse method reads
 * that JSON back into detections. The rule set and the beacon detector both use one trusted-path
 * check. All monitor and queue work in Poll runs under a single lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using LansaVio.Core.Kernel;
using LansaVio.Core.Model;
using LansaVio.Core.Network;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>Turns the firewall helper's live kernel events into detections the agent's own upload can
/// send. Installed with the firewall, which is the one hosting the collector; the agent runs under the
/// operating system's own service account and cannot open an event trace session itself.</summary>
[SupportedOSPlatform("windows")]
public sealed class KernelHost : IDisposable
{
    private readonly KernelRules rules;
    private readonly BeaconDetector beacons;
    private readonly EtwKernelMonitor monitor = new();
    private readonly Queue<Detection> pending = new();
    private readonly object gate = new();
    private bool started;

    /// <summary>Up to three kernel findings a poll.</summary>
    public const int PerReply = 3;

    /// <summary>
    /// When 200 detections are already waiting, new ones are dropped and the older ones are kept.
    /// </summary>
    private const int MaxPending = 200;

    public KernelHost()
    {
        rules = new KernelRules(Trusted);
        beacons = new BeaconDetector(Trusted);
    }

    /// <returns>Everything found since the last poll, JSON the agent's own client sends on.</returns>
    public string Poll()
    {
        lock (gate)
        {
            // The monitor starts on the first poll, inside the lock, so two polls arriving
            // together cannot both start it.
            if (!started) { started = true; monitor.Start(); }
            foreach (var kernelEvent in monitor.Drain(5000))
            {
                // The agent's own connections are not beacons.
                var detection = kernelEvent.Kind == KernelEventKind.Connect && kernelEvent.RemoteAddress is { } address
                    ? kernelEvent.Image.EndsWith("lansavio-agent.exe", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : beacons.Observe(kernelEvent.Image, address, kernelEvent.RemotePort, kernelEvent.At)
                    : rules.Evaluate(kernelEvent);
                // A null result means the event was the agent's own connection, or the beacon
                // detector or rules had nothing to report.
                if (detection is not null && pending.Count < MaxPending)
                    pending.Enqueue(detection);
            }
            var found = new List<object>();
            // No more than PerReply findings leave per poll, and the rest wait for later polls.
            // With ten queued, four polls return 3, 3, 3 and 1.
            while (found.Count < PerReply && pending.TryDequeue(out var hit))
            {
                // Ordinal sorted keys keep the JSON key order stable. A summary over 450
                // characters becomes its first 447 plus "...", exactly 450. Evidence keeps only
                // string, int, long and bool values, and strings are cut to 160 characters.
                found.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    ["category"] = hit.Category,
                    ["severity"] = SeverityNames.ToWire(hit.Severity),
                    ["summary"] = hit.Summary.Length <= 450 ? hit.Summary : hit.Summary[..447] + "...",
                    ["observed_at"] = hit.ObservedAt,
                    ["evidence"] = hit.Evidence.Where(pair => pair.Value is string or int or long or bool)
                        .ToDictionary(pair => pair.Key, pair => pair.Value is string text && text.Length > 160 ? text[..160] : pair.Value),
                });
            }
            return JsonSerializer.Serialize(new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["state"] = monitor.State,
                ["events"] = monitor.Received,
                ["waiting"] = pending.Count,
                ["findings"] = found,
            });
        }
    }

    /// <summary>Parses the firewall helper's answer into its state, its event count and the findings it
    /// brought.</summary>
    public static (string State, long Events, IReadOnlyList<Detection> Findings) Parse(string json)
    {
        try { return Read(json); }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException
            or ArgumentException or NullReferenceException)
        {
            // These exception types come from missing properties, values of the wrong kind or null
            // strings, so callers catch a single FormatException.
            throw new FormatException("the firewall helper's kernel answer is not in the expected shape", exception);
        }
    }

    private static (string State, long Events, IReadOnlyList<Detection> Findings) Read(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var findings = new List<Detection>();
        foreach (var item in root.GetProperty("findings").EnumerateArray())
        {
            var evidence = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var property in item.GetProperty("evidence").EnumerateObject())
            {
                // Every number is read as Int64, so one with a fraction makes GetInt64 throw.
                // Arrays, objects and nulls become null.
                evidence[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetInt64(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            // This overwrites any evidence key of the same name sent by the helper.
            evidence["collected_by"] = "firewall helper";
            findings.Add(new Detection(
                category: item.GetProperty("category").GetString()!,
                severity: SeverityNames.Parse(item.GetProperty("severity").GetString()!),
                summary: item.GetProperty("summary").GetString()!,
                evidence: evidence,
                observedAt: item.GetProperty("observed_at").GetString()!));
        }
        return (root.GetProperty("state").GetString()!, root.GetProperty("events").GetInt64(), findings);
    }

    public void Dispose() => monitor.Dispose();

    private static bool Trusted(string path)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Without the length check, an empty folder path would make the prefix a bare backslash.
        // The trailing backslash stops a sibling folder whose name begins with the Windows
        // folder's name from matching.
        return windows.Length > 0 && path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)
            || AuthenticodeSignature.IsMicrosoft(path);
    }
}

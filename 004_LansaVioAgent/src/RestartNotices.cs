using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LansaVio.Core.Model;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// Turns Windows servicing state into three phase notices, each exactly once per restart episode:
/// <list type="bullet">
/// <item><description><c>host.restart_pending</c> — a restart is required, while the
///   outside-active-hours window has not opened and is not about to;</description></item>
/// <item><description><c>host.restart_window_soon</c> — the window opens within the configured lead
///   (one hour by default);</description></item>
/// <item><description><c>host.restart_window_open</c> — now is inside the window and the machine is
///   still pending.</description></item>
/// </list>
/// The pending notice is issued only while no window is open or imminent, and a pending state with a
/// window already open collapses to the open notice alone.
/// <para/>
/// The notices carry no deadline or schedule: servicing state never stores when Windows will reboot.
/// <para/>
/// Episode memory per phase: the opening the notice named, for the open and soon notices, and whether
/// the pending notice was issued. An issue the server has not acknowledged through <see cref="Confirm"/>
/// within <see cref="RetryAfter"/> is dropped and its phase re-offered at the next evaluation. Issues
/// restored from disk count as already aged. The memory is persisted beside the audit; it is lost on
/// reinstall, which is acceptable for advisories.
/// </summary>
public sealed class RestartNotices
{
    public const string PendingCategory = "host.restart_pending";
    public const string SoonCategory = "host.restart_window_soon";
    public const string WindowCategory = "host.restart_window_open";
    public const int DefaultLeadMinutes = 60;

    /// <summary>The longest-lived unconfirmed confirmation issue is reissued at most once per this.</summary>
    public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromMinutes(2);

    /// <summary>A long-down machine has no natural bound otherwise; the newest are kept.</summary>
    private const int MaxUnconfirmed = 16;

    private readonly string path;
    private readonly int leadMinutes;
    private Episode episode;
    private readonly Dictionary<string, Unconfirmed> unconfirmed;

    public RestartNotices(
        string stateDirectory, int leadMinutes = DefaultLeadMinutes,
        TimeSpan? retryAfter = null)
    {
        ArgumentNullException.ThrowIfNull(stateDirectory);
        // A lead of zero is allowed and turns off the soon notice.
        ArgumentOutOfRangeException.ThrowIfNegative(leadMinutes);
        path = Path.Combine(stateDirectory, "restart.json");
        this.leadMinutes = leadMinutes;
        RetryAfter = retryAfter ?? DefaultRetryAfter;
        (episode, unconfirmed) = Load(path);
    }

    /// <summary>How long an issued confirmation waits for its acknowledgment before being re-offered.</summary>
    public TimeSpan RetryAfter { get; }

    /// <summary>How many issued confirmations are still unacknowledged.</summary>
    public int UnconfirmedCount => unconfirmed.Count;

    /// <summary>The server acknowledged this issue, by confirmation tracking id.</summary>
    public void Confirm(string trackingId)
    {
        ArgumentNullException.ThrowIfNull(trackingId);
        // Unknown or already confirmed ids are ignored, and no write happens in that case.
        if (unconfirmed.Remove(trackingId))
        {
            Save();
        }
    }

    /// <summary>When the current pending episode began; for the recovery notice's duration.</summary>
    public DateTimeOffset? PendingSince => episode.PendingSince;

    /// <param name="local">Local wall-clock time, unadjusted: the window is a local fixed clock.</param>
    public IReadOnlyList<Detection> Evaluate(RestartState state, DateTimeOffset now, DateTime local)
    {
        // The same logic as the tracked path is used, but the tracking entries are removed
        // straight away. A phase is still marked as reported, so untracked issues are never
        // re-offered.
        IReadOnlyList<(Detection Detection, string TrackingId)> tracked = EvaluateTracked(state, now, local);
        // Without tracking nothing will be acknowledged, so these issues are not kept for retry.
        foreach ((Detection _, string trackingId) in tracked)
        {
            unconfirmed.Remove(trackingId);
        }
        if (tracked.Count > 0)
        {
            Save();
        }
        return tracked.Select(item => item.Detection).ToList();
    }

    /// <param name="local">Local wall-clock time, unadjusted: the window is a local fixed clock.</param>
    public IReadOnlyList<(Detection Detection, string TrackingId)> EvaluateTracked(
        RestartState state, DateTimeOffset now, DateTime local)
    {
        ArgumentNullException.ThrowIfNull(state);
        List<(Detection, string)> result = [];
        Episode before = episode;
        int unconfirmedBefore = unconfirmed.Count;
        bool changed = false;
        if (!state.Pending)
        {
            // Once the restart is no longer required, the episode ends. All phase memory is
            // cleared and so are the outstanding issues, since they can no longer be retried.
            episode = new Episode();
            unconfirmed.Clear();
        }
        else
        {
            bool pendingReported = episode.PendingReported;
            string? windowReportedFor = episode.WindowReportedFor;
            string? soonReportedFor = episode.SoonReportedFor;

            // Issues left unacknowledged past the retry delay are dropped and their phase forgotten,
            // so this cycle offers them again.
            foreach (var entry in unconfirmed.Where(entry => now - entry.Value.IssuedAt >= RetryAfter).ToList())
            {
                unconfirmed.Remove(entry.Key);
                changed = true;
                // A dropped issue clears its phase only if the memory still names the same
                // opening. If a later opening has replaced it, the newer memory is kept so the
                // newer notice is not repeated.
                if (entry.Value.Category == WindowCategory && windowReportedFor == entry.Value.Key)
                {
                    windowReportedFor = null;
                }
                else if (entry.Value.Category == SoonCategory && soonReportedFor == entry.Value.Key)
                {
                    soonReportedFor = null;
                }
                else if (entry.Value.Category == PendingCategory && windowReportedFor is null && soonReportedFor is null)
                {
                    pendingReported = false;
                }
            }

            // The episode start is fixed by the first pending evaluation and reused after that.
            // Because of this, every tracking id for one episode has the same time suffix, and an
            // issue that is re-offered for the same key overwrites its earlier entry instead of
            // adding a second one.
            DateTimeOffset since = episode.PendingSince ?? now;
            void Add(Detection notice, string category, string key)
            {
                // The id has the form category|key|start, with the start in UTC to whole seconds.
                // For example: host.restart_window_soon|2024-05-01|2024-05-01T08:00:00Z.
                string trackingId = string.Create(CultureInfo.InvariantCulture,
                    $"{category}|{key}|{since.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}");
                unconfirmed[trackingId] = new Unconfirmed(category, key, now);
                result.Add((notice, trackingId));
            }
            // This flag only chooses the wording of the message; the phase logic does not depend
            // on it.
            bool fromWindowsUpdate = state.Flags.Contains("windows-update");
            string openingHour = Hour(state.WindowStartHour);
            string closingHour = Hour(state.WindowEndHour);
            if (state.InWindow(local))
            {
                // The window is keyed by the date it opened. An overnight window that runs past
                // midnight therefore keeps one key and does not report a second time after
                // midnight.
                string openedOn = state.WindowOpenedOn(local).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (windowReportedFor != openedOn)
                {
                    Add(new Detection(
                        WindowCategory, Severity.Low,
                        fromWindowsUpdate
                            ? string.Create(CultureInfo.InvariantCulture,
                                $"Windows Update reports a restart is required. The outside-active-hours window ({state.Window}) is open until {closingHour}. An automatic restart may occur, but no scheduled restart time was confirmed. Save your work and check Windows Update.")
                            : string.Create(CultureInfo.InvariantCulture,
                                $"Windows servicing reports a restart is required. The outside-active-hours window ({state.Window}) is open until {closingHour}; this does not confirm that Windows has scheduled a restart. Save your work and check the current restart status."),
                        evidence: new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["flags"] = string.Join(",", state.Flags),
                            ["window"] = state.Window,
                            ["platform"] = "windows",
                            ["restart_schedule_confirmed"] = false,
                        }), WindowCategory, openedOn);
                    windowReportedFor = openedOn;
                    // Once a window notice has been issued, the pending notice is treated as
                    // covered, so a pending state with the window already open produces only the
                    // open notice.
                    pendingReported = true;
                }
            }
            else
            {
                DateTime opening = state.NextOpening(local);
                // The count is rounded up, so 30.2 minutes to the opening is shown as 31. A count
                // that rounds up to exactly the lead still qualifies as soon.
                int minutesToOpening = (int)Math.Ceiling((opening - local).TotalMinutes);
                string openingDate = opening.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // A lead of zero turns off the soon notice entirely. The notice is keyed by the
                // opening's date, so each separate nightly opening can produce its own soon
                // notice.
                if (leadMinutes > 0 && minutesToOpening <= leadMinutes && soonReportedFor != openingDate)
                {
                    Add(new Detection(
                        SoonCategory, Severity.Low,
                        fromWindowsUpdate
                            ? string.Create(CultureInfo.InvariantCulture,
                                $"Windows Update reports a restart is required. The outside-active-hours window opens at {openingHour} (in about {minutesToOpening} minutes; {state.Window}). An automatic restart may occur, but no scheduled restart time was confirmed. Save your work or choose a restart time.")
                            : string.Create(CultureInfo.InvariantCulture,
                                $"Windows servicing reports a restart is required. The outside-active-hours window opens at {openingHour} (in about {minutesToOpening} minutes; {state.Window}); this does not confirm that Windows has scheduled a restart. Save your work and check the current restart status."),
                        evidence: new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["flags"] = string.Join(",", state.Flags),
                            ["window"] = state.Window,
                            ["platform"] = "windows",
                            ["restart_schedule_confirmed"] = false,
                        }), SoonCategory, openingDate);
                    soonReportedFor = openingDate;
                    pendingReported = true;
                }
                else if (!pendingReported)
                {
                    Add(new Detection(
                        PendingCategory, Severity.Low,
                        fromWindowsUpdate
                            ? string.Create(CultureInfo.InvariantCulture,
                                $"Windows Update reports a restart is required. The outside-active-hours window is {openingHour} to {closingHour}. An automatic restart may occur, but no scheduled restart time was confirmed. Save your work or choose a restart time.")
                            : string.Create(CultureInfo.InvariantCulture,
                                $"Windows servicing reports a restart is required. The outside-active-hours window is {openingHour} to {closingHour}; this does not confirm that Windows has scheduled a restart. Save your work and check the current restart status."),
                        evidence: new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["flags"] = string.Join(",", state.Flags),
                            ["window"] = state.Window,
                            ["platform"] = "windows",
                            ["restart_schedule_confirmed"] = false,
                        }), PendingCategory, "pending");
                    pendingReported = true;
                }
            }

            episode = new Episode(since, pendingReported, windowReportedFor, soonReportedFor);

            // Only the newest issues are kept; tracking is best-effort, not a ledger.
            while (unconfirmed.Count > MaxUnconfirmed)
            {
                // When the limit is exceeded, the oldest issue is evicted first. After a restore,
                // all entries share the minimum timestamp, so among those the choice of which one
                // is evicted is arbitrary.
                unconfirmed.Remove(unconfirmed.MinBy(entry => entry.Value.IssuedAt).Key);
            }
        }

        // The state is written only when something actually changed, so a steady state does not
        // rewrite the file on every evaluation. Records compare by value, which means an Episode
        // rebuilt with equal fields counts as unchanged.
        if (episode != before || result.Count > 0 || changed || unconfirmed.Count != unconfirmedBefore)
        {
            Save();
        }

        return result;
    }

    private static string Hour(int hour) =>
        hour.ToString("00", CultureInfo.InvariantCulture) + ":00";

    private void Save()
    {
        // The keys and the unconfirmed entries are written in ordinal order, so identical state
        // always produces identical bytes.
        SortedDictionary<string, object?> dto = new(StringComparer.Ordinal)
        {
            ["pending_since"] = episode.PendingSince?.ToString("o", CultureInfo.InvariantCulture),
            ["pending_reported"] = episode.PendingReported,
            ["window_reported_for"] = episode.WindowReportedFor,
            ["soon_reported_for"] = episode.SoonReportedFor,
            ["unconfirmed"] = unconfirmed.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry =>
                new SortedDictionary<string, string>(StringComparer.Ordinal)
                {
                    ["id"] = entry.Key,
                    ["category"] = entry.Value.Category,
                    ["key"] = entry.Value.Key,
                    ["issued_at"] = entry.Value.IssuedAt.ToString("o", CultureInfo.InvariantCulture),
                }).ToList(),
        };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(dto);
        // Writing to a temporary file and then moving it over the target means a crash leaves
        // either the old file or the new one, never a partly written file.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static (Episode Episode, Dictionary<string, Unconfirmed> Unconfirmed) Load(string path)
    {
        Dictionary<string, Unconfirmed> unconfirmed = new(StringComparer.Ordinal);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path));
            JsonElement root = doc.RootElement;
            DateTimeOffset? since = root.TryGetProperty("pending_since", out JsonElement element)
                && element.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(element.GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
                    ? parsed
                    : null;
            // Anything other than a JSON true, including a missing value or a string, is read as
            // not reported.
            bool reported = root.TryGetProperty("pending_reported", out JsonElement flag)
                && flag.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("unconfirmed", out JsonElement tracked) && tracked.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in tracked.EnumerateArray().Take(MaxUnconfirmed))
                {
                    if (item.ValueKind == JsonValueKind.Object && Text(item, "id") is string id
                        && Text(item, "category") is string category && Text(item, "key") is string key)
                    {
                        // Restored issues get the minimum timestamp, so the next pending
                        // evaluation treats them as past the retry delay and re-offers their
                        // phases. Only the first 16 array entries are read, which matches the cap
                        // applied before saving.
                        unconfirmed[id] = new Unconfirmed(category, key, DateTimeOffset.MinValue);
                    }
                }
            }
            return (new Episode(since, reported, Text(root, "window_reported_for"),
                Text(root, "soon_reported_for")), unconfirmed);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return (new Episode(), unconfirmed);
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() : null;

    private sealed record Episode(
        DateTimeOffset? PendingSince = null, bool PendingReported = false,
        string? WindowReportedFor = null, string? SoonReportedFor = null);

    private sealed record Unconfirmed(string Category, string Key, DateTimeOffset IssuedAt);
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>
/// Fans alert messages out to alert channels, durably.
///
/// The file is the promise the operator is trusting an unattended
/// client to keep: a finding is written into <c>alerts.json</c>
/// before anything is sent, every channel has its own record of what
/// it delivered and still owes, and a crash, a reboot or a power cut
/// leaves both. The next run reads the same file and carries on.
/// </summary>
public sealed class AlertRouter
{
    /// <summary>
    /// Changing this string makes every existing state file load as empty, because Load discards
    /// any file whose schema differs.
    /// </summary>
    public const string StateFileName = "alerts.json";
    public const string StateSchema = "lansavio.alerts-state.v1";

    /// <summary>How much of a day each channel keeps track of. A
    /// reappearance after this long is news again, and caps are daily.</summary>
    public static readonly TimeSpan KeyMemory = TimeSpan.FromHours(24);

    /// <summary>What each channel is allowed to queue up while
    /// something else keeps it waiting: beyond this the protected
    /// host would have the finding on disk and nowhere else, so the
    /// oldest queued message is given up instead.</summary>
    public const int PendingLimitPerChannel = 500;

    /// <summary>How many distinct keys each channel's memory holds,
    /// recent ones always, older ones evicted oldest-first. Keys come
    /// from findings an attacker is aware of and can vary endlessly,
    /// so this memory cannot be allowed to grow as big as the attacker
    /// wants it. Eviction can only forget something already delivered.</summary>
    public const int KeyLimitPerChannel = 5000;

    /// <summary>
    /// With the doubling in Backoff, waits run 30 s, 60 s, 120 s, 240 s, 480 s and 960 s, then
    /// reach the cap from the seventh attempt on (1920 s becomes 1800 s).
    /// </summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan LongestRetry = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How far ahead of the current time a stored stamp may lie before Prune treats it as not
    /// trustworthy.
    /// </summary>
    private static readonly TimeSpan FutureSlack = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Snake-case names are part of the file format, so renaming a property changes what older
    /// files deserialize into.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Guards state, lastDelivery and stateError. The network send in DeliverAsync runs outside it,
    /// so Enqueue is not blocked during a slow send.
    /// </summary>
    private readonly object gate = new();
    private readonly AlertSettings settings;
    /// <summary>
    /// Kept in construction order, which is the order DeliverAsync visits the channels.
    /// </summary>
    private readonly List<(IAlertChannel Channel, AlertRules Rules)> routes = new();
    private readonly string path;
    private readonly TimeZoneInfo zone;
    private readonly RouterState state;
    /// <summary>
    /// The time of the most recent delivery pass. Enqueue and Status use it as "now" so that they
    /// share one clock with delivery instead of reading the wall clock.
    /// </summary>
    private DateTimeOffset? lastDelivery;
    private string? stateError;

    // Delivery never overlaps itself.
    private int busy;

    /// <summary>
    /// Each channel must appear in settings.Channels under exactly the same name (ordinal match).
    /// Two channels whose names differ only by case are rejected.
    /// </summary>
    public AlertRouter(AlertSettings settings, string stateDirectory,
        IReadOnlyList<IAlertChannel> channels, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stateDirectory);
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(zone);

        this.settings = settings;
        this.zone = zone;

        foreach (IAlertChannel channel in channels)
        {
            ArgumentNullException.ThrowIfNull(channel, nameof(channels));
            // The duplicate check ignores case, but the settings lookup below does not. "Mail" and
            // "mail" therefore count as the same channel here, yet must match the settings
            // spelling exactly.
            if (routes.Any(route => string.Equals(route.Channel.Name, channel.Name,
                StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("two alert channels are named " + channel.Name, nameof(channels));
            }
            AlertChannelSettings configured = settings.Channels.FirstOrDefault(
                item => string.Equals(item.Name, channel.Name, StringComparison.Ordinal))
                ?? throw new ArgumentException("alert channel " + channel.Name +
                    " is not in the alerts settings", nameof(channels));
            routes.Add((channel, configured.Rules));
        }

        // The directory is created before Load, so a first run with no directory yet starts from
        // an empty state instead of failing.
        Directory.CreateDirectory(stateDirectory);

        path = Path.Combine(stateDirectory, StateFileName);
        state = Load(path);

        // An alert naming a channel that is no longer configured can
        // never be delivered, and would queue up forever.
        if (state.Pending.RemoveAll(entry => !routes.Any(route => route.Channel.Name == entry.Channel)) > 0)
        {
            // Saved only when something was removed, so a normal start does not rewrite the file.
            Save();
        }
    }

    public void Enqueue(AlertMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // When alerts are disabled, nothing reaches the file, so enabling them later does not send
        // a backlog.
        if (!settings.Enabled)
        {
            return;
        }

        // A text message has no room for n findings, so a batch
        // leaves this process as findings.
        if (message.IsCombined)
        {
            foreach (AlertMessage part in message.Parts)
            {
                Enqueue(part);
            }
            return;
        }

        AlertMessage clean = Normalize(message);

        lock (gate)
        {
            // While no delivery pass has run yet, this is null. In that case any remembered key
            // counts as recent, because there is no trustworthy time to judge its age against.
            DateTimeOffset? now = lastDelivery;
            bool changed = false;

            foreach ((IAlertChannel channel, AlertRules rules) in routes)
            {
                if (!rules.Accepts(clean))
                {
                    continue;
                }

                ChannelRecord record = Record(channel.Name);

                // Already delivered recently. Only reaches out again
                // once the memory of it expires.
                if (record.Keys.TryGetValue(clean.Key, out DateTimeOffset delivered)
                    && (now is not { } seen || seen - delivered <= KeyMemory))
                {
                    continue;
                }
                // The same key already waiting for this channel is not queued twice. Only the
                // earlier copy will be sent.
                if (state.Pending.Any(entry => entry.Channel == channel.Name
                    && entry.Message.Key == clean.Key))
                {
                    continue;
                }

                // Sequence only ever grows and is saved with the state, so numbering keeps
                // increasing across restarts.
                state.Pending.Add(new PendingAlert
                {
                    Sequence = ++state.Sequence,
                    Channel = channel.Name,
                    Message = StoredMessage.From(clean),
                });
                changed = true;

                // Entries are appended in order, so queued[0] is this channel's oldest. That may
                // be the alert just added only if the limit is zero.
                List<PendingAlert> queued = state.Pending.Where(entry => entry.Channel == channel.Name).ToList();
                if (queued.Count > PendingLimitPerChannel)
                {
                    // Exactly one entry is dropped per add, so the count stays at
                    // PendingLimitPerChannel after the first overflow.
                    state.Pending.Remove(queued[0]);
                    record.GivenUp++;
                    record.LastError = "outbox full: the oldest alert was dropped";
                    record.LastErrorAt = now ?? DateTimeOffset.UtcNow;
                }
            }

            if (changed)
            {
                // The alert is on disk before any send is attempted. This is the durability
                // promise in the class summary.
                Save();
            }
        }
    }

    /// <summary>
    /// Delivers what is due, to every channel, and returns once there
    /// is nothing more that could be sent right now. Cancellation
    /// stops between batches; what was not sent stays in the file.
    /// </summary>
    public async Task DeliverAsync(DateTimeOffset now, CancellationToken token)
    {
        // A concurrent caller returns at once instead of waiting, so a pass that overlaps another
        // simply skips.
        if (!settings.Enabled || Interlocked.Exchange(ref busy, 1) == 1)
        {
            return;
        }
        try
        {
            foreach ((IAlertChannel channel, AlertRules rules) in routes)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                List<PendingAlert>? batch = Take(channel.Name, rules, now, out int unreportedCapDrops);
                if (batch is null)
                {
                    continue;
                }

                // Routine messages are split off here and summarized below, so a channel receives
                // one combined message per pass.
                List<AlertMessage> messages = batch.Select(entry => entry.Message.ToMessage()).ToList();
                List<AlertMessage> outgoing = messages.Where(message => message.Disposition is not NotificationDisposition.Routine).ToList();

                // A held response is summarized instead of minute-by-minute repeated: one outcome per
                // host/category when nearby responses would only bury the real alert.
                foreach (IGrouping<(string Host, string Category), AlertMessage> group in messages
                    .Where(message => message.Disposition is NotificationDisposition.Routine)
                    .GroupBy(message => (message.Host, message.Category)))
                {
                    List<AlertMessage> members = group.ToList();
                    // The group's key is a hash of its members' keys. If the same set of entries
                    // is retried, the summary keeps the same key.
                    outgoing.Add(new AlertMessage("finding", members.Max(item => item.Severity),
                        group.Key.Host + ": " + members.Count.ToString(CultureInfo.InvariantCulture)
                            + " routine protection outcome(s)",
                        "Temporary responses applied at their recorded times; they may have expired. "
                            + "Counts are detections, not packets or confirmed intrusions.\n\n"
                            + string.Join("\n\n", members.Take(5).Select(item => item.Body))
                            + (members.Count > 5 ? "\nAdditional records remain in the local findings log." : ""),
                        group.Key.Host, members.Max(item => item.At),
                        "routine:" + Hash(string.Join("\n", members.Select(item => item.Key))))
                    {
                        Disposition = NotificationDisposition.Routine,
                        Category = group.Key.Category,
                    });
                }

                // unreportedCapDrops counts cap drops that have not yet been reported. The notice goes
                // out with the next batch that gets through.
                if (unreportedCapDrops > 0)
                {
                    outgoing.Add(CapNotice(unreportedCapDrops, now));
                }

                AlertMessage message = outgoing.Count == 1 ? outgoing[0] : AlertMessage.Combine(outgoing);
                AlertResult result;
                try
                {
                    result = await channel.SendAsync(message, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Stopping is not an answer about the network.
                    return;
                }
                catch (Exception exception)
                {
                    // An exception from the channel counts as temporary, so the batch stays queued
                    // and follows the backoff.
                    result = AlertResult.Retry(exception.GetType().Name);
                }

                // If a channel returns null instead of a result, the batch is retried rather than
                // taken as sent.
                Settle(channel.Name, batch, unreportedCapDrops, result ?? AlertResult.Retry("NO_RESULT"), now);
            }
        }
        finally
        {
            // Reset in finally, so an exception or an early return does not leave delivery locked
            // out for the rest of the run.
            Volatile.Write(ref busy, 0);
        }
    }

    /// <summary>
    /// What the status command reports about this: how many alerts are
    /// still owed per channel, what was last tried and what it said,
    /// and whether the daily cap or a stop is holding anything back.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Status()
    {
        lock (gate)
        {
            // The wall clock is used only before the first delivery pass. After that, "sent_24h"
            // and "quiet_now" follow the delivery clock.
            DateTimeOffset now = lastDelivery ?? DateTimeOffset.UtcNow;
            SortedDictionary<string, object?> channels = new(StringComparer.Ordinal);
            foreach ((IAlertChannel channel, AlertRules rules) in routes)
            {
                state.Channels.TryGetValue(channel.Name, out ChannelRecord? record);
                SortedDictionary<string, object?> details = new(StringComparer.Ordinal)
                {
                    ["pending"] = state.Pending.Count(item => item.Channel == channel.Name),
                    ["sent_24h"] = record?.Sent.Count(stamp => now - stamp <= KeyMemory) ?? 0,
                    ["last_sent_utc"] = Stamp(record?.LastSent),
                    ["last_error"] = record?.LastError,
                    ["last_error_utc"] = Stamp(record?.LastErrorAt),
                    ["dropped_by_cap"] = record?.DroppedByCap ?? 0,
                    ["given_up"] = record?.GivenUp ?? 0L,
                    ["failed"] = record?.Failed ?? 0L,
                    ["delivered"] = record?.Delivered ?? 0L,
                    ["daily_cap"] = rules.DailyCap,
                    ["min_severity"] = SeverityNames.ToWire(rules.MinSeverity),
                    ["quiet_now"] = rules.QuietHours?.Contains(now, zone) ?? false,
                };
                if (channel is TwilioChannel twilio)
                {
                    details["stopped_numbers"] = twilio.StoppedNumbers;
                }
                channels[channel.Name] = details;
            }

            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["enabled"] = settings.Enabled,
                ["time_zone"] = zone.Id,
                ["pending"] = state.Pending.Count,
                ["state_error"] = stateError,
                ["channels"] = channels,
            };
        }
    }

    // ---- delivery ----------------------------------------------------------

    /// <summary>
    /// Takes what this channel may send right now: oldest first, ready
    /// ones only, without quiet-hours or undue-cap ones, respecting
    /// what was delivered recently. Returns null (and counts what was
    /// dropped) when there is nothing to send.
    /// </summary>
    private List<PendingAlert>? Take(string name, AlertRules rules, DateTimeOffset now, out int unreportedCapDrops)
    {
        lock (gate)
        {
            // Recorded before anything else, so Enqueue and Status judge ages by this pass's time.
            lastDelivery = now;

            ChannelRecord record = Record(name);
            // Prune runs before the loop, so keys older than KeyMemory no longer block resending
            // below.
            bool changed = Prune(record, now);
            long? due = LatestDigestSlot(now, rules.DigestMinutes);
            if (due is not null && record.DigestSlot is null)
            {
                // Installing a daily schedule does not summarize everything that happened before it.
                record.DigestSlot = due;
                changed = true;
            }
            // A digest is due only when a slot newer than the last delivered one has passed.
            // DigestSlot is advanced in Settle, on success only, so a failed digest is tried
            // again.
            bool digest = due is not null && due > record.DigestSlot;
            bool quiet = rules.QuietHours?.Contains(now, zone) ?? false;
            List<PendingAlert> batch = new();

            foreach (PendingAlert entry in state.Pending.Where(item => item.Channel == name).ToList())
            {
                // This catches an entry that was queued before the same key was delivered in
                // another batch.
                if (record.Keys.ContainsKey(entry.Message.Key))
                {
                    // Already delivered here under the same key.
                    state.Pending.Remove(entry);
                    changed = true;
                    continue;
                }
                // FirstDue is set the first time an entry becomes eligible to send. The give-up
                // clock therefore does not run while the entry is held by quiet hours or the
                // digest schedule.
                if (entry.FirstDue is { } firstDue && now - firstDue > settings.GiveUpAfter)
                {
                    state.Pending.Remove(entry);
                    record.GivenUp++;
                    record.LastError = "gave up after " + entry.Attempts.ToString(CultureInfo.InvariantCulture)
                        + " attempts" + (entry.LastError is null ? "" : ": " + entry.LastError);
                    record.LastErrorAt = now;
                    changed = true;
                    continue;
                }
                if (entry.NextAttempt is { } nextAttempt && nextAttempt > now)
                {
                    continue;
                }

                AlertMessage message = entry.Message.ToMessage();
                // An alert that is urgent either by its disposition or by its kind passes the
                // digest hold below.
                bool urgent = message.Disposition is NotificationDisposition.Urgent || AlertKinds.Urgent.Contains(message.Kind);
                // With a digest schedule, only urgent alerts go out between digest times.
                if (due is not null && !digest && !urgent)
                {
                    continue;
                }
                // During quiet hours, only messages the rules allow at any hour are taken. The
                // rest wait, keeping their place.
                if (quiet && !rules.AnyHour(message))
                {
                    continue;
                }
                if (entry.FirstDue is null)
                {
                    entry.FirstDue = now;
                    changed = true;
                }
                batch.Add(entry);
                if (digest)
                {
                    entry.DigestSlot = due;
                }
            }

            // The daily cap protects the channel from a noisy day, but a
            // batch holding a cap-exempt alert goes out whatever has been
            // sent already.
            if (batch.Count > 0 && record.Sent.Count >= rules.DailyCap
                && !batch.Any(entry => rules.CapExempt(entry.Message.ToMessage())))
            {
                // Without a digest schedule, capped entries are dropped and counted. With one,
                // they stay queued for a later slot.
                foreach (PendingAlert entry in due is null ? batch : new List<PendingAlert>())
                {
                    state.Pending.Remove(entry);
                }
                if (due is null)
                {
                    record.DroppedByCap += batch.Count;
                }
                else
                {
                    // For entries never attempted, FirstDue is cleared, so time spent capped does
                    // not count toward GiveUpAfter.
                    foreach (PendingAlert entry in batch.Where(entry => entry.Attempts == 0))
                    {
                        entry.FirstDue = null;
                    }
                }
                batch.Clear();
                changed = true;
            }

            if (changed)
            {
                Save();
            }
            // The full unreported count is passed on. Settle subtracts it only after a successful
            // send, so the notice repeats until it gets through.
            unreportedCapDrops = record.DroppedByCap;
            return batch.Count == 0 ? null : batch;
        }
    }

    private void Settle(string name, List<PendingAlert> batch, int unreportedCapDrops, AlertResult result, DateTimeOffset now)
    {
        lock (gate)
        {
            ChannelRecord record = Record(name);
            switch (result.Outcome)
            {
                case AlertOutcome.Sent:
                    // The highest slot in the batch is taken, and DigestSlot never moves
                    // backwards.
                    long? slot = batch.Where(item => item.DigestSlot is not null).Select(item => item.DigestSlot).Max();
                    if (slot.HasValue && (record.DigestSlot is null || slot > record.DigestSlot))
                    {
                        record.DigestSlot = slot;
                    }
                    foreach (PendingAlert entry in batch)
                    {
                        state.Pending.Remove(entry);
                        record.Keys[entry.Message.Key] = now;
                    }
                    // Beyond the limit, the oldest keys go first.
                    while (record.Keys.Count > KeyLimitPerChannel)
                    {
                        // MinBy scans every key, so each eviction costs time proportional to
                        // KeyLimitPerChannel.
                        record.Keys.Remove(record.Keys.MinBy(pair => pair.Value).Key);
                    }
                    record.Sent.Add(now);
                    record.LastSent = now;
                    record.Delivered += batch.Count;
                    // Clamped at zero because drops may have been added between Take and Settle.
                    record.DroppedByCap = Math.Max(0, record.DroppedByCap - unreportedCapDrops);
                    if (result.Detail is not null)
                    {
                        // Sent, with a note from the channel.
                        record.LastError = result.Detail;
                        record.LastErrorAt = now;
                    }
                    break;

                // A permanent failure removes the batch without remembering its keys, so the same
                // key enqueued again is sent again.
                case AlertOutcome.Failed:
                    foreach (PendingAlert entry in batch)
                    {
                        state.Pending.Remove(entry);
                    }
                    record.Failed += batch.Count;
                    record.LastError = result.Detail ?? "failed";
                    record.LastErrorAt = now;
                    break;

                // Covers Retry and any other outcome. Each entry backs off according to its own
                // attempt count.
                default:
                    foreach (PendingAlert entry in batch)
                    {
                        entry.Attempts++;
                        entry.NextAttempt = now + Backoff(entry.Attempts);
                        entry.LastError = result.Detail;
                    }
                    record.LastError = "retrying: " + (result.Detail ?? "no reason given");
                    record.LastErrorAt = now;
                    break;
            }
            Save();
        }
    }

    /// <summary>How long a channel waits before trying again: doubling
    /// from <see cref="FirstRetry"/>, stopping at <see cref="LongestRetry"/>.</summary>
    public static TimeSpan Backoff(int attempts)
    {
        // The exponent is clamped to 0..16, so attempts of zero or less wait FirstRetry, and a
        // huge count cannot overflow before the cap applies.
        TimeSpan delay = TimeSpan.FromSeconds(FirstRetry.TotalSeconds * Math.Pow(2, Math.Clamp(attempts - 1, 0, 16)));
        return delay > LongestRetry ? LongestRetry : delay;
    }

    private ChannelRecord Record(string name)
    {
        if (!state.Channels.TryGetValue(name, out ChannelRecord? record))
        {
            record = new ChannelRecord();
            state.Channels[name] = record;
        }
        return record;
    }

    private static bool Prune(ChannelRecord record, DateTimeOffset now)
    {
        // A key timestamped well after "now" makes "now - stamp" negative,
        // which is at or below the memory span and so would read as
        // "remembered, delivered recently, do not send again" forever:
        // a host's clock jumping forward, or a restored or forged value.
        // Treated the same as one too old to hold. An honest clock is
        // only set back seconds at a time, never by days.
        static bool Stale(DateTimeOffset now, DateTimeOffset stamp)
            => now - stamp > KeyMemory || stamp - now > FutureSlack;

        // Sent stamps and keys share the same window, so caps and repeat detection expire
        // together.
        int removed = record.Sent.RemoveAll(stamp => Stale(now, stamp));
        foreach (string key in record.Keys.Where(pair => Stale(now, pair.Value)).Select(pair => pair.Key).ToList())
        {
            record.Keys.Remove(key);
            removed++;
        }
        return removed > 0;
    }

    private static AlertMessage CapNotice(int count, DateTimeOffset now) => new(
        "cap_notice", Severity.Info,
        "(" + count.ToString(CultureInfo.InvariantCulture) + " more alert" + (count == 1 ? " was" : "s were")
            + " not sent here: this channel's daily limit)", "", "", now,
        "cap:" + now.UtcTicks.ToString(CultureInfo.InvariantCulture));

    private static AlertMessage Normalize(AlertMessage message)
    {
        string kind = AlertText.OneLine(message.Kind).ToLowerInvariant();
        kind = kind.Length == 0 ? "finding" : AlertText.Clip(kind, 40);
        string title = AlertText.Clip(AlertText.OneLine(message.Title), AlertText.TitleLimit);
        string body = AlertText.CleanBody(message.Body);
        string host = AlertText.Clip(AlertText.OneLine(message.Host), AlertText.HostLimit);
        // An undefined enum value from a caller or from the file becomes Medium rather than
        // passing through unchecked.
        Severity severity = Enum.IsDefined(message.Severity) ? message.Severity : Severity.Medium;
        DateTimeOffset at = message.At.ToUniversalTime();
        string key = AlertText.OneLine(message.Key);
        if (key.Length == 0)
        {
            // A generated key includes the timestamp, so identical text at different times counts
            // as two alerts. Only alerts at the same instant are merged.
            key = "auto:" + Hash(kind + "\n" + title + "\n" + body + "\n" + host
                + "\n" + at.UtcTicks.ToString(CultureInfo.InvariantCulture));
        }
        else if (key.Length > AlertText.KeyLimit)
        {
            // Keys over 200 characters are replaced by a fixed-length hash, which keeps the stored
            // memory bounded per key.
            key = "long:" + Hash(key);
        }
        return new AlertMessage(kind, severity, title.Length > 0 ? title : kind, body,
            host.Length > 0 ? host : "unknown host", at, key)
        {
            Disposition = Enum.IsDefined(message.Disposition) ? message.Disposition : NotificationDisposition.Urgent,
            Category = AlertText.Clip(AlertText.OneLine(message.Category), 96),
        };
    }

    /// <summary>
    /// The most recent configured digest time at or before now. Comparing against the last slot
    /// that was processed avoids missing one slot because several later ones passed while the
    /// service was stopped.
    /// </summary>
    private long? LatestDigestSlot(DateTimeOffset now, IReadOnlyList<int> minutes)
    {
        if (minutes.Count == 0)
        {
            return null;
        }
        DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
        long? latest = null;
        // Looking back two local days still finds the last slot after a stop that spanned
        // midnight. For example, with minutes [480] at 07:00 local, the answer is yesterday's
        // 08:00.
        for (int dayOffset = -2; dayOffset <= 0; dayOffset++)
        {
            foreach (int minute in minutes)
            {
                DateTime candidate = DateTime.SpecifyKind(today.AddDays(dayOffset).AddMinutes(minute), DateTimeKind.Unspecified);
                // A time that falls in a daylight-saving gap does not exist locally and is skipped
                // for that day.
                if (zone.IsInvalidTime(candidate))
                {
                    continue;
                }
                DateTime utc = TimeZoneInfo.ConvertTimeToUtc(candidate, zone);
                if (utc.Ticks <= now.UtcTicks && (latest is null || utc.Ticks > latest))
                {
                    latest = utc.Ticks;
                }
            }
        }
        return latest;
    }

    private static string Hash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32);

    private static string? Stamp(DateTimeOffset? value)
        => value?.ToString("o", CultureInfo.InvariantCulture);

    private void Save()
    {
        try
        {
            byte[] content = JsonSerializer.SerializeToUtf8Bytes(state, StateJson);
            // Writing to a side file and moving it over the real one means a crash leaves either
            // the old state or the new one, never half a file.
            string temporary = path + ".tmp";
            using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                // Flush(true) pushes the bytes to the device before the move makes them the live
                // file.
                stream.Flush(true);
            }
            // The move replaces the existing file in place, so a reader never sees a missing
            // alerts.json.
            File.Move(temporary, path, overwrite: true);
            stateError = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed save must be visible, but the in-memory
            // schedule still applies for the rest of this run.
            stateError = exception.GetType().Name;
        }
    }

    private static RouterState Load(string path)
    {
        try
        {
            RouterState? loaded = JsonSerializer.Deserialize<RouterState>(File.ReadAllBytes(path), StateJson);
            // A file from another schema is ignored rather than guessed at. Its contents are lost
            // on the next save.
            if (loaded is null || loaded.Schema != StateSchema)
            {
                return new RouterState();
            }
            // Entries without a message or channel, or with an invalid message, are dropped rather
            // than failing the whole load.
            loaded.Pending = (loaded.Pending ?? new List<PendingAlert>())
                .Where(entry => entry?.Message is not null && entry.Channel is not null && entry.Message.Valid())
                .ToList();
            // The dictionaries are rebuilt with ordinal comparers, so key and channel matching
            // does not depend on how the deserializer built them.
            loaded.Channels = new Dictionary<string, ChannelRecord>(
                loaded.Channels ?? new Dictionary<string, ChannelRecord>(), StringComparer.Ordinal);
            foreach (ChannelRecord record in loaded.Channels.Values)
            {
                record.Sent ??= new List<DateTimeOffset>();
                record.Keys = new Dictionary<string, DateTimeOffset>(record.Keys ?? new Dictionary<string, DateTimeOffset>(), StringComparer.Ordinal);
            }
            return loaded;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new RouterState();
        }
        catch (JsonException)
        {
            try
            {
                // Kept for a human: it may say what was delivered
                // before today, and it is not deleted behind their back.
                File.Copy(path, path + ".damaged", overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            return new RouterState();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cannot be read. Delivery still works from here, without
            // memory of what came before.
            return new RouterState();
        }
    }
}

using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// The response: blocking attackers while the sensor keeps looking at them.
///
/// The engine blocks the remote address of a detection through the executor
/// (the operating system's firewall) and takes the block back off when it
/// expires. What is in force and how often an address offended is kept in a
/// state file, and every action is written to the audit log.
///
/// What it will never block:
///   * an allowlisted (protected) network or a management address;
///   * an address the operating system says belongs to THIS machine;
///   * the internet address of a sensor enrolled with this server;
///   * an address an administrator session is signed in from — and when the
///     sessions cannot be read, nothing is blocked at all. A block whose address
///     later becomes one of the last three is lifted on the next pass.
///
/// Only single IPv4 or IPv6 addresses are blocked, never a range.
/// </summary>
public sealed partial class ResponseEngine : IDisposable
{
    /// <summary>The least a block's expiry has to move before a block that is
    /// already in force is handed to the executor again.</summary>
    public static readonly TimeSpan RefreshStep = TimeSpan.FromMinutes(1);

    public const int StatusListLimit = 20;
    public const int ReasonLimit = 200;

    private const int MaxOffenders = 50000;

    private static readonly TimeSpan ShortestBlock = TimeSpan.FromMinutes(1);

    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly ResponseSettings settings;
    private readonly IBlockExecutor executor;
    private readonly IBlockExecutorFeatures? features;
    private readonly ResponseEnvironment environment;
    private readonly IReadOnlyList<ProtectedNetwork> protectedNetworks;
    private readonly string statePath;
    private readonly ResponseAudit audit;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly StoredState state;
    private readonly bool stateDamaged;
    private bool restored;
    private long refusals;
    private long blocksTotal;
    private long executorErrors;
    private IReadOnlyDictionary<string, object?>? lastRefusal;
    private IReadOnlyDictionary<string, object?>? lastExecutorError;
    private volatile IReadOnlyDictionary<string, object?> published;

    /// <param name="stateDirectory">Holds the audit log and the persisted block set.</param>
    /// <param name="executor">Never null — a refused or failed block is reported as a
    /// decision, not thrown. The executor is the caller's to dispose.</param>
    /// <param name="environment">The administrator-session, fleet and local address
    /// sources. The defaults are the real ones.</param>
    public ResponseEngine(ResponseSettings settings, string stateDirectory,
        IBlockExecutor executor, ResponseEnvironment? environment = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        ArgumentNullException.ThrowIfNull(executor);
        // ResponseSettings.LongestMinutes (43200 minutes) is 30 days, the largest max_duration accepted.
        if (settings.MaxActive is < 1 or > ResponseSettings.MaxActiveLimit ||
            settings.DefaultDuration <= TimeSpan.Zero ||
            settings.MaxDuration < settings.DefaultDuration ||
            settings.MaxDuration > TimeSpan.FromMinutes(ResponseSettings.LongestMinutes))
        {
            throw new ArgumentException(
                "response settings out of range: max_active 1 to 10000, durations up to 30 days",
                nameof(settings));
        }
        this.settings = settings;
        this.executor = executor;
        features = executor as IBlockExecutorFeatures;
        this.environment = environment ?? ResponseEnvironment.Default;
        protectedNetworks = settings.ProtectedNetworks();
        string directory = Path.Combine(stateDirectory, "response");
        Directory.CreateDirectory(directory);
        statePath = Path.Combine(directory, "blocks.json");
        StopFile = settings.StopFile ?? Path.Combine(directory, "STOP");
        audit = new ResponseAudit(directory, ResponseAudit.MaxBytes);
        (state, stateDamaged) = Load(statePath);
        // Status reads this snapshot without taking the gate, so it is rebuilt after every
        // operation that holds the gate.
        published = BuildStatus();
    }

    /// <summary>The file that halts response: present, nothing new is blocked and
    /// everything already in force is removed (dry run: forgotten) — a kill switch
    /// that needs no service restart. Takes a file or a directory.</summary>
    public string StopFile { get; }

    public string AuditPath => audit.FilePath;

    public bool StopPresent => File.Exists(StopFile) || Directory.Exists(StopFile);

    /// <summary>stop_file (the STOP file is present), on, dry_run (enabled but
    /// dry_run) or off (responding to nothing).</summary>
    public string Blocking => StopPresent ? "stop_file" : !settings.Enabled ? "off" : settings.DryRun ? "dry_run" : "on";

    /// <summary>
    /// Why <paramref name="address"/> would not be blocked right now, or null when it
    /// would be. The address of <paramref name="endingSession"/> does not count as a
    /// signed-in administrator session (that session is just closing).
    /// </summary>
    public ResponseDecision? Preflight(string address, string? endingSession = null)
    {
        if (!settings.Enabled)
            return new ResponseDecision(false, "disabled", "blocking is turned off (response.enabled is false)");
        if (StopPresent)
            return new ResponseDecision(false, "stop_file", $"the STOP file is present ({StopFile})");
        IPAddress? canonical = ResponseAddress.Canonical(address, out string? error);
        if (canonical is null)
        {
            return new ResponseDecision(false, error == "too_wide" ? "too_wide" : "invalid",
                $"not a single IPv4 or IPv6 address: {Printable(address, 64)}");
        }
        if (!ResponseAddress.IsUnicast(canonical))
            return new ResponseDecision(false, "not_unicast", $"{canonical} is not a unicast address");
        IReadOnlySet<string>? sessions = Sessions();
        if (sessions is not null && endingSession is not null)
        {
            string? ending = ResponseAddress.Canonical(endingSession, out _)?.ToString();
            if (ending is not null)
                sessions = sessions.Where(item => item != ending).ToHashSet(StringComparer.Ordinal);
        }
        (string Code, string Reason)? exemption = Exemption(canonical, sessions, Local());
        return exemption is null
            ? null
            : new ResponseDecision(false, exemption.Value.Code, exemption.Value.Reason) { Address = canonical.ToString() };
    }

    public bool DryRun => settings.DryRun;

    /// <summary>What a router decision asks of the block layer, or null when the
    /// response has no opinion: a FLAG decision is never responded to, a detection
    /// that is exempt, not authorized for response or without a source is not either,
    /// and an enabled category maps to the rule's own direction. A category missing
    /// from the map is monitor-only for that rule: the detection still raises its
    /// event and alert, it just does not block.</summary>
    public BlockRequest? RequestFor(Detection detection)
    {
        ArgumentNullException.ThrowIfNull(detection);
        if (FlagTier.IsFlagCategory(detection.Category) || detection.ResponseExempt
            || !detection.ResponseAuthorized || detection.Source is null
            || !settings.Categories.TryGetValue(detection.Category, out string? direction))
        {
            return null;
        }
        return new BlockRequest(detection.Source, $"{detection.Category}: {detection.Summary}",
            TimeSpan.Zero, direction) { Category = detection.Category };
    }

    /// <summary>
    /// Block the request's address for its duration, or extend a block already in
    /// force, and say what happened — every refusal is reported together with its
    /// reason so the loop's summary explains itself.
    /// </summary>
    public async Task<ResponseDecision> ConsiderAsync(BlockRequest request, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await RestoreAsync(now, token).ConfigureAwait(false);
            return await DecideAsync(request, now, token).ConfigureAwait(false);
        }
        finally
        {
            published = BuildStatus();
            gate.Release();
        }
    }

    /// <summary>
    /// The housekeeping pass: take expired blocks back off the firewall, honour the
    /// stop file, re-apply live entries that lost their firewall rule, and lift a
    /// block whose address has since become an administrator session, a local or a
    /// fleet address. Also the first pass after a restart, which reconciles the saved
    /// state with the firewall.
    /// </summary>
    public async Task ExpireAsync(DateTimeOffset now, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            bool firstPass = await RestoreAsync(now, token).ConfigureAwait(false);
            // Restore has already re-applied every live entry on the first pass, so the sweep is
            // told not to re-apply again in that same pass.
            await SweepAsync(now, !firstPass, token).ConfigureAwait(false);
        }
        finally
        {
            published = BuildStatus();
            gate.Release();
        }
    }

    /// <summary>Take LansaVio's block on an address back off (the operator's Unblock).</summary>
    public async Task<ResponseDecision> UnblockAsync(string address, DateTimeOffset now, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await RestoreAsync(now, token).ConfigureAwait(false);
            string? canonical = ResponseAddress.Canonical(address, out _)?.ToString();
            StoredBlock? block = canonical is null
                ? null
                : state.Blocks.FirstOrDefault(item => item.Address == canonical);
            if (block is null)
                return new ResponseDecision(false, "not_blocked", $"no LansaVio block for {Printable(address, 64)}");
            if (!await RemoveAsync(block, "manual", now, token).ConfigureAwait(false))
            {
                return new ResponseDecision(false, "executor_failed",
                    $"the firewall refused to lift the block on {canonical}") { Address = canonical };
            }
            Save();
            return new ResponseDecision(true, "unblocked", $"lifted the block on {canonical}")
            {
                Address = canonical,
                Executed = block.Live,
            };
        }
        finally
        {
            published = BuildStatus();
            gate.Release();
        }
    }

    public IReadOnlyList<ActiveBlock> Blocks()
    {
        // Synchronous wait: this blocks the calling thread while an async operation holds the
        // gate.
        gate.Wait();
        try { return state.Blocks.OrderBy(item => item.ExpiresUtc).Select(Snapshot).ToList(); }
        finally { gate.Release(); }
    }

    public IReadOnlyDictionary<string, object?> Status()
    {
        var sorted = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach ((string key, object? value) in published)
            sorted[key] = value;
        bool stop = StopPresent;
        sorted["stop_file_present"] = stop;
        sorted["mode"] = !settings.Enabled
            ? "off"
            : stop
            ? "stopped"
            : settings.DryRun
            ? "dry_run"
            : "enforcing";
        return sorted;
    }

    public void Dispose() => gate.Dispose();

    private async Task<ResponseDecision> DecideAsync(BlockRequest request, DateTimeOffset now, CancellationToken token)
    {
        if (!settings.Enabled)
            return Refuse(now, request.Address, "disabled", "blocking is turned off (response.enabled is false)", record: false);
        if (StopPresent)
        {
            return Refuse(now, request.Address, "stop_file",
                $"the STOP file is present ({StopFile}): nothing new is blocked");
        }
        IPAddress? canonical = ResponseAddress.Canonical(request.Address, out string? error);
        if (canonical is null)
        {
            return error == "too_wide"
                ? Refuse(now, request.Address, "too_wide",
                    $"only single addresses are blocked (a /32 or /128), not {Printable(request.Address, 64)}")
                : Refuse(now, request.Address, "invalid",
                    $"not an IPv4 or IPv6 address: {Printable(request.Address, 64)}");
        }
        string addressText = canonical.ToString();
        // The direction is checked only after the address is parsed, so even an invalid direction
        // is refused under the canonical address.
        if (request.Direction is not ("in" or "out" or "both"))
        {
            return Refuse(now, addressText, "invalid",
                $"the direction must be in, out or both, not {Printable(request.Direction, 16)}");
        }
        if (!ResponseAddress.IsUnicast(canonical))
        {
            return Refuse(now, addressText, "not_unicast",
                $"{addressText} is not a unicast address (unspecified, multicast or broadcast)");
        }
        (string Code, string Reason)? exemption = Exemption(canonical, Sessions(), Local());
        if (exemption is not null)
            return Refuse(now, addressText, exemption.Value.Code, exemption.Value.Reason);

        PruneOffenders(now);
        // The offender count is read before this request is counted, so a first offence escalates
        // from 0. An extension reuses the escalation step of the block it extends (offences - 1),
        // so repeat requests against a block already in force do not climb the ladder on their
        // own.
        int offences = state.Offenders.TryGetValue(addressText, out StoredOffender? offender) ? offender.Count : 0;
        StoredBlock? existing = state.Blocks.FirstOrDefault(item => item.Address == addressText);
        TimeSpan span = request.Duration > TimeSpan.Zero
            ? Duration(request.Duration)
            : Duration(settings.EscalatedDuration(
                existing is null ? offences : Math.Max(offences - 1, 0), request.Category));
        DateTimeOffset expires = now + span;
        string reason = Printable(request.Reason, ReasonLimit);
        if (reason.Length == 0)
            reason = "no reason given";

        if (existing is not null)
            return await ExtendAsync(existing, request.Direction, expires, now, token).ConfigureAwait(false);

        // The offence is recorded before the max_active check, so a request refused for lack of
        // room still counts toward the address's escalation.
        state.Offenders[addressText] = new StoredOffender { Count = offences + 1, LastUtc = now };
        if (state.Blocks.Count >= settings.MaxActive)
        {
            return Refuse(now, addressText, "max_active",
                $"the most blocks at once ({settings.MaxActive}, response.max_active) are in force");
        }
        var block = new StoredBlock
        {
            Address = addressText,
            Direction = request.Direction,
            Reason = reason,
            CreatedUtc = now,
            ExpiresUtc = expires,
            Live = !settings.DryRun,
            Requests = 1,
        };
        if (settings.DryRun)
        {
            state.Blocks.Add(block);
            Save();
            Audit(now, "would_block", block, detail: null);
            return new ResponseDecision(true, "dry_run",
                $"dry run: would block {addressText} ({request.Direction}) until {Stamp(expires)}")
            {
                Address = addressText,
                Direction = request.Direction,
                Expires = expires,
            };
        }
        try
        {
            string detail = await executor.BlockAsync(
                new BlockRequest(addressText, reason, span, request.Direction), token).ConfigureAwait(false);
            // The block is added to the state only after the executor accepts it; a refused first
            // block leaves no entry, and only the offence count remains.
            block.Applied = true;
            state.Blocks.Add(block);
            Save();
            blocksTotal++;
            Audit(now, "blocked", block, detail);
            return new ResponseDecision(true, "blocked", $"blocked {addressText} ({request.Direction}) until {Stamp(expires)}")
            {
                Address = addressText,
                Direction = request.Direction,
                Expires = expires,
                Executed = true,
            };
        }
        catch (Exception caught) when (IsExecutorFailure(caught, token))
        {
            string failure = ExecutorFailed(now, addressText, caught);
            Audit(now, "block_failed", block, failure);
            return Refuse(now, addressText, "executor_failed", $"the firewall refused the block: {failure}", audited: true);
        }
    }

    private async Task<ResponseDecision> ExtendAsync(StoredBlock block, string direction, DateTimeOffset expires,
        DateTimeOffset now, CancellationToken token)
    {
        string merged = BlockRequest.Merge(block.Direction, direction);
        // An expiry never moves earlier: a shorter request against a longer block keeps the longer
        // expiry.
        DateTimeOffset later = expires > block.ExpiresUtc ? expires : block.ExpiresUtc;
        bool widened = merged != block.Direction;
        // A live block recorded before a dry run started is left alone here; the housekeeping pass
        // removes it, and counting it as a new request would change nothing on the firewall.
        if (block.Live && settings.DryRun)
        {
            return new ResponseDecision(true, "dry_run",
                $"dry run: {block.Address} is still blocked from before the dry run; the next pass removes that block")
            {
                Address = block.Address,
                Direction = block.Direction,
                Expires = block.ExpiresUtc,
            };
        }
        block.Requests++;
        if (!block.Live)
        {
            block.Direction = merged;
            block.ExpiresUtc = later;
            Save();
            Audit(now, "would_extend", block, detail: null);
            return new ResponseDecision(true, "dry_run",
                $"dry run: would keep {block.Address} blocked ({merged}) until {Stamp(later)}")
            {
                Address = block.Address,
                Direction = merged,
                Expires = later,
            };
        }
        // A block that did not take, a widened direction, or an expiry the firewall
        // enforces by itself moving by at least a refresh step goes to the executor
        // again; anything else only moves the recorded expiry.
        if (!widened && block.Applied
            && !((features?.ExpiresByItself ?? true) && later - block.ExpiresUtc >= RefreshStep))
        {
            bool moved = later > block.ExpiresUtc;
            block.ExpiresUtc = later;
            Save();
            if (moved)
                Audit(now, "extended", block, detail: null);
            return new ResponseDecision(true, moved ? "extended" : "already_blocked",
                $"{block.Address} is blocked ({merged}) until {Stamp(later)}")
            {
                Address = block.Address,
                Direction = merged,
                Expires = later,
            };
        }
        try
        {
            string detail = await executor.BlockAsync(
                new BlockRequest(block.Address, block.Reason, later - now, merged), token).ConfigureAwait(false);
            block.Direction = merged;
            block.ExpiresUtc = later;
            block.Applied = true;
            Save();
            Audit(now, "extended", block, detail);
            return new ResponseDecision(true, "extended", $"{block.Address} is blocked ({merged}) until {Stamp(later)}")
            {
                Address = block.Address,
                Direction = merged,
                Expires = later,
                Executed = true,
            };
        }
        catch (Exception caught) when (IsExecutorFailure(caught, token))
        {
            string failure = ExecutorFailed(now, block.Address, caught);
            // Requests++ already happened, so the state is saved even though the firewall refused;
            // the block keeps its old direction and expiry.
            Save();
            Audit(now, "extend_failed", block, failure);
            return Refuse(now, block.Address, "executor_failed", $"the firewall refused to extend the block: {failure}"
                + (block.Applied ? $"; the block stays until {Stamp(block.ExpiresUtc)}" : string.Empty),
                record: true, audited: true);
        }
    }

    private async Task<bool> RestoreAsync(DateTimeOffset now, CancellationToken token)
    {
        if (restored)
            return false;
        restored = true;
        // Cleanup runs only when the executor offers features, and it runs even with blocking off,
        // so a damaged state file never leaves unrecorded rules behind.
        if (stateDamaged && features is not null)
        {
            // Unknown prior state: delete whatever of ours the firewall holds
            // before the first tick builds on top of possibly-ghost rows.
            await CleanupAsync(now, "state file unreadable", token).ConfigureAwait(false);
        }
        // Off, dry run or stopped: the sweep that follows deals with live entries, so nothing is
        // re-applied here. True still marks this as the first pass.
        if (!settings.Enabled || settings.DryRun || StopPresent)
            return true;
        // Entries recorded as dry runs are dropped once blocking is live.
        foreach (StoredBlock item in state.Blocks.Where(item => !item.Live).ToList())
        {
            state.Blocks.Remove(item);
            Audit(now, "dry_run_discarded", item, detail: "blocking is live now; dry-run entries are not applied");
        }
        // At restore an unreadable session list counts as no sessions, unlike in Exemption, where
        // null refuses everything; otherwise a session read failure would lift every saved block.
        IReadOnlySet<string> sessions = Sessions() ?? new HashSet<string>(StringComparer.Ordinal);
        IReadOnlySet<string> local = Local();
        // The newest-expiring MaxActive blocks are kept. Example: with max_active 100 and 130
        // saved blocks, the 30 that expire soonest are removed.
        foreach (StoredBlock item in state.Blocks.OrderByDescending(item => item.ExpiresUtc).Skip(settings.MaxActive).ToList())
            await RemoveAsync(item, "over_max_active", now, token).ConfigureAwait(false);
        // Expired entries are left for the sweep, which lifts them with the "expired" cause.
        foreach (StoredBlock item in state.Blocks.Where(item => item.ExpiresUtc > now).ToList())
        {
            // Addresses in the state file were canonical when stored, so Parse is expected to
            // succeed; a hand-edited file can make it throw.
            IPAddress address = IPAddress.Parse(item.Address);
            if (Exemption(address, sessions, local) is { } exemption)
            {
                await RemoveAsync(item, $"now_exempt: {exemption.Reason}", now, token).ConfigureAwait(false);
                continue;
            }
            await ApplyAsync(item, "restored", now, token).ConfigureAwait(false);
        }
        Save();
        return true;
    }

    private async Task SweepAsync(DateTimeOffset now, bool reapply, CancellationToken token)
    {
        bool stop = StopPresent;
        // The cleanup is retried until it lands, and runs once per presence
        // of the STOP file.
        if (!stop && state.StopCleaned)
        {
            state.StopCleaned = false;
            Save();
        }
        if (stop || !settings.Enabled || settings.DryRun)
        {
            string cause = stop ? "stop_file" : !settings.Enabled ? "disabled" : "dry_run";
            foreach (StoredBlock item in state.Blocks.Where(item => item.Live).ToList())
                await RemoveAsync(item, cause, now, token).ConfigureAwait(false);
            if (stop || !settings.Enabled)
            {
                foreach (StoredBlock item in state.Blocks.Where(item => !item.Live).ToList())
                {
                    state.Blocks.Remove(item);
                    Audit(now, "would_unblock", item, cause);
                }
            }
            // The cleanup needs the executor's features. Live entries are dropped from the state
            // only after it succeeds, so one that failed to unblock is retried on the next pass.
            bool cleanup = stop && !state.StopCleaned && features is not null;
            if (cleanup && await CleanupAsync(now, "STOP file", token).ConfigureAwait(false))
            {
                state.StopCleaned = true;
                foreach (StoredBlock item in state.Blocks.Where(item => item.Live).ToList())
                {
                    state.Blocks.Remove(item);
                    Audit(now, "unblocked", item, "stop_file: removed by the cleanup");
                }
            }
            Save();
            // A dry run goes on to the sweep below: its entries still expire there.
            if (stop || !settings.Enabled)
                return;
        }

        // Every pass lifts a live block whose address has since become an
        // administrator session, an address of this machine or a fleet address.
        IReadOnlySet<string> sessions = Sessions() ?? new HashSet<string>(StringComparer.Ordinal);
        IReadOnlySet<string> local = Local();
        foreach (StoredBlock item in state.Blocks.ToList())
        {
            if (item.ExpiresUtc <= now)
            {
                if (item.Live)
                    await RemoveAsync(item, "expired", now, token).ConfigureAwait(false);
                else
                {
                    state.Blocks.Remove(item);
                    Audit(now, "would_unblock", item, "expired");
                }
                continue;
            }
            if (!item.Live)
                continue; // dry-run entries never touch the firewall
            IPAddress address = IPAddress.Parse(item.Address);
            // Only conditions that can change at run time lift a block here; an allowlist or
            // management address could only be blocked before the settings changed.
            if (Exemption(address, sessions, local) is { } exemption
                && exemption.Code is "admin_session" or "local_address" or "fleet_address")
            // Allowlisted networks and management addresses are not lifted here.
            {
                await RemoveAsync(item, $"now_exempt: {exemption.Reason}", now, token).ConfigureAwait(false);
            }
            else if (!item.Applied && !settings.DryRun && reapply)
            {
                // A dry run never re-applies a block.
                await ApplyAsync(item, "reapplied", now, token).ConfigureAwait(false);
            }
        }
        Save();
    }

    /// <summary>False when the executor refused: the entry then waits for the next
    /// housekeeping pass (which re-applies it) instead of being forgotten — a block
    /// that silently stopped existing would be worse than one that is still being
    /// retried.</summary>
    private async Task<bool> ApplyAsync(StoredBlock block, string action, DateTimeOffset now, CancellationToken token)
    {
        try
        {
            string detail = await executor.BlockAsync(
                new BlockRequest(block.Address, block.Reason, block.ExpiresUtc - now, block.Direction), token).ConfigureAwait(false);
            block.Applied = true;
            Audit(now, action, block, detail);
            return true;
        }
        catch (Exception caught) when (IsExecutorFailure(caught, token))
        {
            block.Applied = false;
            Audit(now, action + "_failed", block, ExecutorFailed(now, block.Address, caught));
            return false;
        }
    }

    private async Task<bool> RemoveAsync(StoredBlock block, string cause, DateTimeOffset now, CancellationToken token)
    {
        // A dry-run entry never reached the firewall, so it is only forgotten.
        if (!block.Live)
        {
            state.Blocks.Remove(block);
            Audit(now, "would_unblock", block, cause);
            return true;
        }
        try
        {
            string detail = await executor.UnblockAsync(block.Address, token).ConfigureAwait(false);
            state.Blocks.Remove(block);
            Audit(now, "unblocked", block, $"{cause}; {detail}");
            return true;
        }
        catch (Exception caught) when (IsExecutorFailure(caught, token))
        {
            // On failure the entry stays in the state, so a later pass or the operator can try
            // again.
            Audit(now, "unblock_failed", block, $"{cause}; {ExecutorFailed(now, block.Address, caught)}");
            return false;
        }
    }

    private async Task<bool> CleanupAsync(DateTimeOffset now, string cause, CancellationToken token)
    {
        try
        {
            string detail = await features!.CleanupAsync(token).ConfigureAwait(false);
            audit.Write(now, "cleanup", new Dictionary<string, object?> { ["cause"] = cause, ["detail"] = detail });
            return true;
        }
        catch (Exception caught) when (IsExecutorFailure(caught, token))
        {
            string failure = ExecutorFailed(now, null, caught);
            audit.Write(now, "cleanup_failed", new Dictionary<string, object?> { ["cause"] = cause, ["detail"] = failure });
            return false;
        }
    }

    /// <summary>Who must NEVER be blocked, with the reason — the engine's own list. A
    /// "never block" decision lives here, not in a command surface: a surface in front
    /// of this engine can ask this but must not invent its own answer.</summary>
    private (string Code, string Reason)? Exemption(IPAddress address, IReadOnlySet<string>? sessions, IReadOnlySet<string> local)
    {
        string text = address.ToString();
        foreach (ProtectedNetwork network in protectedNetworks)
        {
            IpNetwork cidr = network.Network;
            if (cidr.Contains(address))
                return ("allowlist", $"{text} is never blocked: {network.Label}");
        }
        foreach (IpNetwork management in settings.ManagementAddresses)
        {
            if (management.Contains(address))
                return ("management", $"{text} is a management address ({management})");
        }
        // The order sets which code is reported when several apply. A null session set is checked
        // after the network and address rules, so those reasons take precedence over the blanket
        // refusal.
        if (local.Contains(text))
            return ("local_address", $"{text} is an address of this machine");
        if (Fleet().Contains(text))
            return ("fleet_address", $"{text} is the internet address of a sensor enrolled with this LansaVio Server");
        // When the sessions cannot be read, every address is refused, because an administrator's
        // own address might be among them.
        if (sessions is null)
            return ("admin_session", "the signed-in sessions could not be read, so nothing is blocked");
        if (sessions.Contains(text))
            return ("admin_session", $"an administrator session is signed in from {text}");
        return null;
    }

    private IReadOnlySet<string>? Sessions()
    {
        // Win32Exception is caught here and in Local but not in Fleet, so it is treated as a read
        // failure only for sessions and local addresses.
        try { return Canonical(environment.AdminSessions()); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                                           or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    private IReadOnlySet<string> Fleet()
    {
        try { return Canonical(environment.FleetAddresses()); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                                           or InvalidOperationException)
        {
            // An unreadable fleet list exempts no address.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Entries that are not a single address are dropped silently, and the rest are canonical text,
    /// so comparisons with a block's Address are ordinal string matches.
    /// </summary>
    private static HashSet<string> Canonical(IReadOnlyCollection<string> addresses)
        => addresses.Select(item => ResponseAddress.Canonical(item, out _)?.ToString())
            .OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>How many new blocks were requested for the address within the
    /// remember window (0 for an address that is not a single IP address).</summary>
    public int OffenderCount(string address)
    {
        gate.Wait();
        try
        {
            string? canonical = ResponseAddress.Canonical(address, out _)?.ToString();
            return canonical is not null && state.Offenders.TryGetValue(canonical, out StoredOffender? offender)
                ? offender.Count
                : 0;
        }
        finally { gate.Release(); }
    }

    private void PruneOffenders(DateTimeOffset now)
    {
        TimeSpan remember = settings.Escalation.Remember;
        // Offenders outside the remember window are forgotten first. Past MaxOffenders, the least
        // recently seen are dropped: with 50,010 entries the 10 oldest go.
        foreach (string key in state.Offenders.Where(pair => now - pair.Value.LastUtc > remember)
            .Select(pair => pair.Key).ToList())
        {
            state.Offenders.Remove(key);
        }
        if (state.Offenders.Count > MaxOffenders)
        {
            foreach (string key in state.Offenders.OrderBy(pair => pair.Value.LastUtc)
                .Take(state.Offenders.Count - MaxOffenders)
                .Select(pair => pair.Key).ToList())
            {
                state.Offenders.Remove(key);
            }
        }
    }

    private IReadOnlySet<string> Local()
    {
        try { return Canonical(environment.LocalAddresses()); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                                           or InvalidOperationException or Win32Exception)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>The default duration for a request without one, kept between the
    /// shortest block and response.max_duration, in whole seconds.</summary>
    private TimeSpan Duration(TimeSpan requested)
    {
        // Example: a 30-second request becomes 60 seconds, and 90.7 seconds becomes 90; both stay
        // at or below max_duration.
        TimeSpan span = requested <= TimeSpan.Zero ? settings.DefaultDuration : requested;
        if (span < ShortestBlock)
            span = ShortestBlock;
        if (span > settings.MaxDuration)
            span = settings.MaxDuration;
        return TimeSpan.FromSeconds(Math.Floor(span.TotalSeconds));
    }

    private ResponseDecision Refuse(DateTimeOffset now, string address, string code, string reason,
        bool record = true, bool audited = false)
    {
        refusals++;
        string printed = Printable(address, 64);
        lastRefusal = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["at"] = Stamp(now),
            ["address"] = printed,
            ["code"] = code,
            ["reason"] = reason,
        };
        // Refusals that were already written with their own action, or that are not recorded (such
        // as "disabled"), are not written again as "refused".
        if (record && !audited)
            audit.Write(now, "refused", new Dictionary<string, object?> { ["address"] = printed, ["code"] = code, ["reason"] = reason });
        return new ResponseDecision(false, code, reason) { Address = ResponseAddress.Canonical(address, out _)?.ToString() };
    }

    private string ExecutorFailed(DateTimeOffset now, string? address, Exception exception)
    {
        executorErrors++;
        string summary = Printable($"{exception.GetType().Name}: {exception.Message}", 300);
        lastExecutorError = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["at"] = Stamp(now),
            ["address"] = address,
            ["error"] = summary,
        };
        return summary;
    }

    /// <summary>An OperationCanceledException that is NOT this caller's cancel is a
    /// command timeout and is a failure of the executor — everything else that is
    /// cancelled is the caller's cancel.</summary>
    private static bool IsExecutorFailure(Exception exception, CancellationToken token)
        => exception is OperationCanceledException
            ? !token.IsCancellationRequested
            : exception is BlockExecutorException or IOException or InvalidOperationException
                or Win32Exception or TimeoutException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException;

    private void Audit(DateTimeOffset now, string action, StoredBlock block, string? detail)
        => audit.Write(now, action, new Dictionary<string, object?>
        {
            ["address"] = block.Address,
            ["direction"] = block.Direction,
            ["reason"] = block.Reason,
            ["expires"] = Stamp(block.ExpiresUtc),
            ["dry_run"] = !block.Live,
            ["detail"] = detail,
        });

    private IReadOnlyDictionary<string, object?> BuildStatus()
        => new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enabled"] = settings.Enabled,
            ["dry_run"] = settings.DryRun,
            ["executor"] = features?.Name ?? executor.GetType().Name,
            ["active"] = state.Blocks.Count(item => item.Live && item.Applied),
            ["pending"] = state.Blocks.Count(item => item.Live && !item.Applied),
            ["would_block"] = state.Blocks.Count(item => !item.Live),
            ["max_active"] = settings.MaxActive,
            ["stop_file"] = StopFile,
            ["blocks_total"] = blocksTotal,
            ["refusals"] = refusals,
            ["last_refusal"] = lastRefusal,
            ["executor_errors"] = executorErrors,
            ["last_executor_error"] = lastExecutorError,
            ["audit_errors"] = audit.Errors,
            ["protected_networks"] = protectedNetworks.Count,
            ["management_addresses"] = settings.ManagementAddresses.Count,
            ["blocks"] = state.Blocks.OrderBy(item => item.ExpiresUtc).Take(StatusListLimit).Select(item =>
                (IReadOnlyDictionary<string, object?>)new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["address"] = item.Address,
                    ["direction"] = item.Direction,
                    ["expires_utc"] = Stamp(item.ExpiresUtc),
                    ["dry_run"] = !item.Live,
                    ["applied"] = item.Applied,
                    ["reason"] = item.Reason,
                }).ToList(),
        };

    private static ActiveBlock Snapshot(StoredBlock block)
        => new(block.Address, block.Direction, block.Reason, block.CreatedUtc, block.ExpiresUtc,
            !block.Live, block.Applied, block.Requests);

    private static string Stamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Flattens a value of unknown width to one display line: control
    /// characters become spaces, runs of spaces collapse, and the result is cut at
    /// <paramref name="limit"/> characters, so a newline cannot forge the next line
    /// of a line-oriented log.</summary>
    private static string Printable(string? text, int limit)
    {
        // Example: "a\r\n  b" becomes "a b".
        string flat = new((text ?? string.Empty).Select(character => char.IsControl(character) ? ' ' : character).ToArray());
        flat = string.Join(' ', flat.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return flat.Length <= limit ? flat : flat[..limit];
    }

    private void Save()
    {
        // Writing to a temporary file and then moving it over the old one means a crash mid-write
        // leaves the previous complete state file in place.
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(state, StateJson);
        File.WriteAllBytes(statePath + ".tmp", serialized);
        File.Move(statePath + ".tmp", statePath, overwrite: true);
    }

    internal sealed class StoredState
    {
        public int Version { get; set; } = 1;
        public bool StopCleaned { get; set; }
        public List<StoredBlock> Blocks { get; set; } = new();
        public Dictionary<string, StoredOffender> Offenders { get; set; } = new(StringComparer.Ordinal);
    }

    internal sealed class StoredOffender
    {
        public int Count { get; set; }
        public DateTimeOffset LastUtc { get; set; }
    }

    internal sealed class StoredBlock
    {
        public string Address { get; set; } = string.Empty;
        public string Direction { get; set; } = "both";
        public string Reason { get; set; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset ExpiresUtc { get; set; }
        /// <summary>
        /// Live is false for an entry made during a dry run. Applied is true once the firewall has
        /// accepted the rule; a live entry that is not applied is pending re-application.
        /// </summary>
        public bool Live { get; set; }
        public bool Applied { get; set; }
        public int Requests { get; set; }
    }
}

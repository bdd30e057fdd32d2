using System.Linq;
using System.Net;
using LansaVio.Core.Deception;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// How far the sensor may reach to defend a host whose own tampering it has caught.
///
/// A finding in one of the configured categories cuts the host off from the network - everywhere
/// except the servers' own addresses and the operator's management addresses - until a set time,
/// after which it is lifted again.
///
/// It is the last thing the agent reaches for, not the first, and the settings turn it off entirely.
/// </summary>
public sealed class Containment(
    ResponseSettings settings,
    string stateDirectory,
    AgentLog log,
    IReadOnlyList<PeerEndpoint> servers,
    Func<bool> stopPresent)
{
    /// <summary>The finding this produces when the host is cut off.</summary>
    public const string QuarantineCategory = "host.quarantine";

    /// <summary>The finding this produces when a process is frozen rather than the whole host cut off.</summary>
    public const string FrozenCategory = "host.process_frozen";

    private readonly ResponseSettings settings = settings;
    private readonly string stateDirectory = stateDirectory;
    private readonly AgentLog log = log;
    private readonly IReadOnlyList<PeerEndpoint> servers = servers;
    private readonly Func<bool> stopPresent = stopPresent;
    private readonly List<IPAddress> serverAddresses = [];
    private DateTimeOffset serversResolved = DateTimeOffset.MinValue;
    private readonly HashSet<long> frozen = [];

    /// <summary>
    /// Whether this agent is allowed to cut its host off at all. The answer depends on something that
    /// can change while the agent is running, so it is asked again every time.
    /// </summary>
    public bool CanQuarantine =>
        settings.Enabled && !settings.DryRun && settings.Quarantine.Enabled && !stopPresent();

    /// <summary>Whether this host is cut off right now, and until when.</summary>
    public QuarantineState? Current => QuarantineState.Load(stateDirectory);

    /// <summary>
    /// The addresses this machine must never lose: those of the servers it reports to, resolved at most
    /// every 30 minutes.
    /// </summary>
    public void Refresh(DateTimeOffset now)
    {
        // The window starts at DateTimeOffset.MinValue, so the first call always resolves; with no
        // servers configured nothing is ever resolved and the list stays empty.
        if (now - serversResolved < TimeSpan.FromMinutes(30) || servers.Count == 0)
        {
            return;
        }

        // Stamped before resolving, so a run where every lookup fails still waits the full 30
        // minutes before trying again.
        serversResolved = now;
        var addresses = new List<IPAddress>();
        foreach (var server in servers)
        {
            try
            {
                // Brackets are stripped so an IPv6 literal written as "[::1]" parses; anything
                // that does not parse as an address goes to DNS.
                addresses.AddRange(IPAddress.TryParse(server.Host.Trim('[', ']'), out var literal)
                    ? [literal]
                    : Dns.GetHostAddresses(server.Host));
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A name that will not resolve keeps the last answer rather than none.
            }
        }

        // An all-failed round leaves the previous addresses in place, so a quarantine never drops
        // the servers just because DNS was briefly down.
        if (addresses.Count > 0)
        {
            serverAddresses.Clear();
            // At most 8 distinct server addresses are kept, so a name that resolves to many hosts
            // cannot take the whole allow list.
            serverAddresses.AddRange(addresses.Distinct().Take(8));
        }
    }

    /// <summary>
    /// What a quarantine leaves reachable: the servers, the configured allowed addresses, and every
    /// management network that names a single host.
    /// </summary>
    public IReadOnlyList<IPAddress> Allowed() =>
        serverAddresses
            .Concat(settings.Quarantine.Allow)
            .Concat(settings.ManagementAddresses
                // Only a prefix covering exactly one address is kept.
                .Where(network => network.Prefix == (network.Family ==
                    System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
                .Select(network => IPAddress.Parse(network.ToString().Split('/')[0])))
            .Select(address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
            .Distinct().Take(16).ToList();

    /// <summary>Called for every finding the evidence layer produces. Returns a finding of its own when it acts.</summary>
    public async Task<Detection?> OnFindingAsync(Detection detection, DateTimeOffset now, CancellationToken token)
    {
        // Re-checks the category and permission before looking at the saved state, so a live hold
        // only swallows findings that would otherwise have started one.
        if (settings.Quarantine.AutoCategories.Contains(detection.Category) && CanQuarantine &&
            Current is { } held && held.UntilUtc > now)
        {
            // Already held: do not extend it silently, and do not spam the server about it.
            return null;
        }

        // Reached with a live hold only when the finding would not have acted anyway; once the
        // hold has expired, a new matching finding starts a fresh one.
        return settings.Quarantine.AutoCategories.Contains(detection.Category) && CanQuarantine
            ? await StartAsync(now + TimeSpan.FromMinutes(settings.Quarantine.Minutes),
                    detection.Category + ": " + detection.Summary, "automatic", token)
                .ConfigureAwait(false)
            : null;
    }

    /// <summary>Cut the host off until a time, recording why. Failure becomes its own finding, so the silence is visible.</summary>
    public async Task<Detection?> StartAsync(DateTimeOffset until, string reason, string by, CancellationToken token)
    {
        // Checked again here because the release command and other callers reach this without
        // going through OnFindingAsync, and the stop condition can appear at any moment.
        if (!CanQuarantine)
        {
            return null;
        }

        // Computed once, so the rules applied and the addresses reported in the finding are the
        // same list.
        var allowed = Allowed();
        string result;
        try
        {
            result = await Executor().QuarantineAsync(allowed, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is BlockExecutorException or InvalidOperationException or
                                              IOException or System.TimeoutException)
        {
            log.Write("quarantine failed: " + exception.Message);
            return new Detection(QuarantineCategory, Severity.High,
                "LansaVio tried to isolate this machine from the network and could not: " +
                Clip(exception.Message, 200),
                evidence: new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["reason"] = Clip(reason, 300),
                    ["by"] = by
                });
        }

        // State is saved only after the executor succeeded; a failed attempt leaves no record, so
        // TickAsync has nothing to release.
        new QuarantineState(until, Clip(reason, 300), by).Save(stateDirectory);
        log.Write(result + " until " + until.ToString("o"));
        return new Detection(QuarantineCategory, Severity.High,
            "LansaVio isolated this machine from the network until " + until.UtcDateTime.ToString("u") +
            " (" + by + "). Only " + string.Join(", ", allowed) +
            " stay reachable. Why: " + Clip(reason, 300) + " Lift it early with: lansavio-agent quarantine " +
            "release --config <file>.",
            evidence: new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["until_utc"] = until.ToString("o"),
                ["allowed"] = allowed.Select(address => address.ToString()).ToList(),
                ["by"] = by
            });
    }

    /// <summary>Called every tick: lift the cut-off when its time is up, or right away if blocking was stopped.</summary>
    public async Task TickAsync(DateTimeOffset now, CancellationToken token)
    {
        var state = Current;
        if (state is null)
        {
            return;
        }

        // Any setting that would forbid a new quarantine also lifts an existing one, so turning
        // the feature off never leaves the host stranded.
        if (state.UntilUtc <= now || stopPresent() || !settings.Enabled || settings.DryRun || !settings.Quarantine.Enabled)
        {
            await ReleaseAsync(state.UntilUtc <= now ? "its time is up" : "blocking was stopped", token)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Let the host back onto the network, whoever asked and whatever asked it.</summary>
    public async Task<string> ReleaseAsync(string why, CancellationToken token)
    {
        // The state file is cleared only after the executor returns; if release throws, the state
        // stays and the next tick tries again.
        var result = await Executor().ReleaseAsync(token).ConfigureAwait(false);
        QuarantineState.Clear(stateDirectory);
        log.Write(result + " (" + why + ")");
        return result;
    }

    /// <summary>
    /// Suspend a process rather than end it, when one is plainly fiddling with this host: kill it and the only thing we could ever say about it again is how it died. A suspended process keeps its memory, which is where the rest of the story is.
    /// </summary>
    public async Task<Detection?> FreezeAsync(DecoyFileAccess access, CancellationToken token)
    {
        // Process IDs 0 to 4 are skipped, and so is anything already frozen by this instance; IDs
        // above int.MaxValue cannot be cast to the int the freezer takes.
        if (!settings.FreezeProcesses || !settings.Enabled || settings.DryRun || stopPresent() || access.ProcessId <= 4 ||
            frozen.Contains(access.ProcessId) || access.ProcessId > int.MaxValue)
        {
            return null;
        }

        // Safe to narrow: the check above rejected anything over int.MaxValue.
        var pid = (int)access.ProcessId;
        string result;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // With the right to change the firewall, this process suspends the target itself;
                // otherwise the helper does it.
                if (FirewallHelperClient.MayChangeFirewall())
                {
                    var refusal = ProcessFreezer.Refusal(pid, access.Program, AuthenticodeSignature.IsMicrosoft);
                    result = refusal is null
                        ? ProcessFreezer.Suspend(pid)
                        : throw new InvalidOperationException("not frozen: " + refusal);
                }
                else
                {
                    result = await new FirewallHelperClient().SuspendAsync(pid, token).ConfigureAwait(false);
                }
            }
            else
            {
                // An empty program path is passed as null; here no signature check is supplied.
                var refusal = ProcessFreezer.Refusal(pid, access.Program.Length > 0 ? access.Program : null, null);
                result = refusal is null
                    ? ProcessFreezer.Suspend(pid)
                    : throw new InvalidOperationException("not frozen: " + refusal);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or BlockExecutorException
            or IOException or System.TimeoutException)
        {
            // A refused or failed freeze is only logged, not reported, and the process is not
            // recorded, so a later access may try again.
            log.Write("freeze of process " + pid + " skipped: " + exception.Message);
            return null;
        }

        // Recorded only after a successful suspend, so the same process produces one finding per
        // agent lifetime.
        frozen.Add(access.ProcessId);
        log.Write(result);
        var name = Path.GetFileName(access.Program);
        return new Detection(FrozenCategory, Severity.Medium,
            $"LansaVio froze {(name.Length > 0 ? name : "a program")} (process {pid}) because it opened a bait " +
            $"file. It is suspended, not ended, so its memory can be inspected. Resume it with: " +
            $"lansavio-agent resume --pid {pid} (or end it in Task Manager).",
            evidence: new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["pid"] = pid, ["program"] = access.Program, ["bait"] = access.Path
            });
    }

    /// <summary>
    /// A new executor is built on every call, so the choice follows the current firewall permission
    /// each time.
    /// </summary>
    private IQuarantineExecutor Executor() => OperatingSystem.IsWindows()
        ? FirewallHelperClient.MayChangeFirewall()
            ? new WindowsQuarantineExecutor(ProcessCommandRunner.Default, null)
            : new HelperQuarantine(new FirewallHelperClient())
        : new NftablesQuarantineExecutor(ProcessCommandRunner.Default, NftablesExecutor.LocateProgram());

    /// <summary>
    /// Limits below 3 are not supported; the result is at most limit characters, e.g. a
    /// 250-character text with limit 200 keeps 197 and adds "...".
    /// </summary>
    private static string Clip(string text, int limit) =>
        text.Length <= limit ? text : text[..(limit - 3)] + "...";

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class HelperQuarantine(FirewallHelperClient client) : IQuarantineExecutor
    {
        public Task<string> QuarantineAsync(IReadOnlyList<IPAddress> allowed, CancellationToken token) =>
            client.QuarantineAsync(allowed, token);

        public Task<string> ReleaseAsync(CancellationToken token) => client.ReleaseAsync(token);
    }
}

/*
 * Turns parsed host log entries into findings. Evaluate sends each verified entry to a handler
 * chosen by its kernel flag or program name, then stamps the origin on whatever that handler
 * returns. At the end of each batch it checks every SSH address that gained a failure in that
 * batch against the brute-force threshold. Per-address state (failures, pre-authentication
 * timeouts, bare connections, report times) lives in dictionaries on the instance and carries over
 * between Evaluate calls, so one instance keeps its windows across batches. The public static
 * builders make the same account and module findings for callers that never parse text.
 */
using System.Globalization;
using LansaVio.Core.Deception;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Linux;

/// <summary>
/// Finds attacks in the host's own log: where logins are being guessed, where
/// someone is logging in from somewhere new, where someone is stopping
/// people from logging in, and where accounts or the kernel are changed.
/// </summary>
public sealed class LinuxLogRules
{
    /// <summary>
    /// One SSH attempt recorded against an address; Kind is "failed", "invalid_user_failure" or
    /// "invalid_user", set in Ssh and compared in Record.
    /// </summary>
    private sealed record SshEvent(DateTimeOffset At, string Kind, string User);

    /// <summary>
    /// Fewest failures within window that produce ssh_bruteforce; the constructor keeps it at 1 or
    /// more.
    /// </summary>
    private readonly int failureThreshold;
    /// <summary>
    /// Shared by three steps: brute-force counting in Evaluate, pruning in Record, and probe
    /// counting in Probe.
    /// </summary>
    private readonly TimeSpan window;
    /// <summary>
    /// When null, Accepted returns no finding, so new-source detection is off.
    /// </summary>
    private readonly KnownLoginSources? knownSources;
    /// <summary>
    /// Failure events per address, kept in time order, pruned to window and capped at
    /// MaxEventsPerSource; read by Evaluate after each batch.
    /// </summary>
    private readonly Dictionary<string, List<SshEvent>> failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Pre-authentication timeout times per address, pruned to SlotHoldWindow; ranked by Capacity
    /// when it names slot holders.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> slotHolds = new(StringComparer.Ordinal);
    /// <summary>
    /// When each address last produced a preauth-hold finding; its entry is evicted together with
    /// the matching slotHolds entry.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> slotHoldReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Times of bare connections per address, kept to the window ending at the newest such
    /// connection.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> probes = new(StringComparer.Ordinal);
    /// <summary>
    /// When each address last produced a probing finding; cleared whole once it reaches MaxSources.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> probesReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last slot-exhaustion finding; null until the first one, so the first throttling
    /// line always reports.
    /// </summary>
    private DateTimeOffset? lastExhaustion;
    /// <summary>
    /// Dropped connections seen since the last slot-exhaustion report; it is reset to zero when
    /// that report is made.
    /// </summary>
    private int exhaustionDrops;

    /// <summary>
    /// Cap on addresses in each per-address map. When a new address arrives at the cap, the address
    /// whose newest time is oldest is evicted; an empty list counts as MinValue and goes first.
    /// </summary>
    private const int MaxSources = 4096;
    /// <summary>
    /// Cap on one address's list; beyond it the oldest entries are trimmed, so the list keeps the
    /// newest 512.
    /// </summary>
    private const int MaxEventsPerSource = 512;

    public LinuxLogRules(int failureThreshold, TimeSpan window, KnownLoginSources? knownSources)
    {
        // A threshold below 1 or a window of zero or less throws ArgumentOutOfRangeException
        // before any field is set.
        ArgumentOutOfRangeException.ThrowIfLessThan(failureThreshold, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);
        this.failureThreshold = failureThreshold;
        this.window = window;
        this.knownSources = knownSources;
    }

    /// <summary>
    /// The decoy accounts a failed SSH login is checked against. Null leaves
    /// the rule off.
    /// </summary>
    public LansaVio.Core.Deception.DecoyAccounts? Decoys { get; set; }

    /// <summary>Records from a source that was asserted rather than verified; ignored.</summary>
    public long UnverifiedIgnored { get; private set; }

    /// <summary>
    /// Evaluate compares against DecoyRule and PreauthHoldRule to decide which per-entry findings
    /// get ResponseAuthorized.
    /// </summary>
    public const string DecoyRule = "decoy_account";
    public const string SlotExhaustionRule = "ssh_slot_exhaustion";
    public const string PreauthHoldRule = "ssh_preauth_hold";

    /// <summary>Half-open connections from one address before the hold is named.</summary>
    public const int SlotHoldThreshold = 4;

    /// <summary>
    /// How far back the pre-authentication timeouts of one address are
    /// counted, and how long a reported hold stays reported.
    /// </summary>
    public static readonly TimeSpan SlotHoldWindow = TimeSpan.FromMinutes(15);

    /// <summary>How long after one report of refused connections the next may follow.</summary>
    public static readonly TimeSpan ExhaustionRepeat = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Connections that never tried to sign in before an address counts as
    /// probing. Zero or less turns the rule off.
    /// </summary>
    public int ProbeThreshold { get; set; } = 10;

    /// <summary>
    /// Probing findings for one address are at least ProbingRepeat apart; see Probe.
    /// </summary>
    public const string ProbingRule = "ssh_probing";
    public static readonly TimeSpan ProbingRepeat = TimeSpan.FromHours(24);

    /// <summary>
    /// Addresses with a failure list, never more than MaxSources; TrackedSlotHolders is the same
    /// for timeouts.
    /// </summary>
    public int TrackedSources => failures.Count;
    public int TrackedSlotHolders => slotHolds.Count;

    /// <summary>
    /// Groups whose members can act as root, so that adding an account to one
    /// of them is a serious change.
    /// </summary>
    public static IReadOnlySet<string> PrivilegedGroups { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "sudo", "wheel", "admin", "root", "docker", "lxd",
    };

    /// <summary>
    /// How long after start-up kernel messages are taken as the boot's own
    /// module loads and ignored.
    /// </summary>
    public static readonly TimeSpan BootGrace = TimeSpan.FromMinutes(10);

    // The four ways the kernel words a module tainting it: out of tree,
    // unsigned, a licence that is not open source, and the staging area.
    private static readonly System.Text.RegularExpressions.Regex ModuleTaint = new(
        "^(?<module>[A-Za-z0-9_-]{1,64}): (?<what>loading out-of-tree module taints kernel" +
        "|module verification failed|module license '[^']*' taints kernel|module is from the staging directory)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Lockdown refusing to load an unsigned module, with the program that asked.
    private static readonly System.Text.RegularExpressions.Regex LockdownRefused = new(
        @"^Lockdown: (?<program>\S+): unsigned module loading is restricted",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared by the SSH patterns that match sshd's wording without regard to case; the later
    /// anchored patterns are case-sensitive.
    /// </summary>
    private static readonly System.Text.RegularExpressions.RegexOptions Options = System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant;

    // A failed login, with the method the client named and, for an account
    // that does not exist, the invalid-user spelling.
    private static readonly System.Text.RegularExpressions.Regex SshFailed = new(
        @"Failed\s+(?<method>[A-Za-z0-9_/-]+)\s+for\s+(?:(?<invalid>invalid user)\s+)?(?<user>\S+)\s+from\s+(?<source>\S+)(?:\s+port\s+\d+)?",
        Options);

    // The message sshd uses when the account does not exist.
    private static readonly System.Text.RegularExpressions.Regex SshInvalid = new(
        @"(?:^|:\s)Invalid user\s+(?<user>\S+)\s+from\s+(?<source>\S+)",
        Options);

    // An account sshd refuses to let log in at all.
    private static readonly System.Text.RegularExpressions.Regex SshDenied = new(
        @"User\s+(?<user>\S+)\s+from\s+(?<source>\S+)\s+not allowed",
        Options);

    // The connection that ran out of authentication attempts; it counts as
    // one more failure.
    private static readonly System.Text.RegularExpressions.Regex SshMaxAttempts = new(
        @"maximum authentication attempts exceeded for\s+(?:invalid user\s+)?(?<user>\S+)\s+from\s+(?<source>\S+)",
        Options);

    // A connection timed out before authentication; it names no account.
    private static readonly System.Text.RegularExpressions.Regex SshPreauthTimeout = new(
        @"Timeout before authentication for (?:connection from )?(?<source>[0-9A-Fa-f:.]+?)(?=[\s,]|$)",
        Options);

    /// <summary>
    /// A banner exchange that timed out. Capacity treats it like a pre-authentication timeout, as
    /// one held slot.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SshBannerTimeout = new(
        @"banner exchange: Connection from (?<source>\S+) port \d+: (?:Connection timed out|timeout)",
        Options);

    // sshd refusing new connections because every unauthenticated slot
    // (MaxStartups) is taken.
    private static readonly System.Text.RegularExpressions.Regex SshThrottling = new(
        @"(?:beginning MaxStartups throttling|in MaxStartups throttling for \S+,\s*(?<dropped>\d+) connections dropped)",
        Options);

    /// <summary>
    /// The per-connection form of a MaxStartups drop, naming the address; each such line counts as
    /// one dropped connection.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SshStartupsDrop = new(
        @"drop connection #\d+ from \[(?<source>[^\]\s]+)\]:\d+ on \[[^\]\s]+\]:\d+ past MaxStartups",
        Options);

    // The bare connect-and-drop: no account at all, just a connection that
    // reaches the SSH server and ends before trying to sign in.
    private static readonly System.Text.RegularExpressions.Regex SshBareConnection = new(
        @"^(?:Connection (?:closed|reset) by (?<source>[0-9A-Fa-f:.]+) port \d+(?: \[preauth\])?|banner exchange: Connection from (?<source>[0-9A-Fa-f:.]+) port \d+: (?:invalid format|could not read protocol version).*)$",
        Options);

    // Progress lines that carry an address but are not an attempt on an account.
    private static readonly System.Text.RegularExpressions.Regex SshBenignPreauth = new(
        @"(?:Connection closed|Disconnected from|Connection reset by).*\[preauth\]",
        Options);

    /// <summary>
    /// Anchored at the start of the message and case-sensitive; the method may contain '@' and
    /// dots.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SshAccepted = new(
        @"^Accepted\s+(?<method>[A-Za-z0-9_/@.-]+)\s+for\s+(?<user>\S+)\s+from\s+(?<source>\S+)\s+port\s+\d+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the sudo summary "name : N incorrect password attempt(s) ;" and captures N.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SudoWrongPassword = new(
        @"^\s*(?<user>\S+)\s+:\s+(?<count>\d+)\s+incorrect password attempts?\s*;",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The three sudo refusals that are not about a password; all three give the same finding.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SudoNotAllowed = new(
        @"^\s*(?<user>\S+)\s+:\s+(?:user NOT in sudoers|user NOT authorized on host|command not allowed)\s*;",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// An su failure, with the target account in parentheses and the calling account after it.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SuFailed = new(
        @"^FAILED SU \(to (?<target>[^)\s]+)\) (?<user>\S+) on ",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The user-creation line, capturing the name up to the first comma and the numeric UID.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NewUser = new(
        @"^new user: name=(?<name>[^,]+), UID=(?<uid>\d+)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Group creation; Account applies it only to lines from groupadd.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NewGroup = new(
        @"^new group: name=(?<group>[^,]+), GID=(?<gid>\d+)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Membership from the account tools, including the shadow-group variant of the same line.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AddToGroup = new(
        @"^add '(?<user>[^']+)' to (?:shadow )?group '(?<group>[^']+)'",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Membership added through gpasswd; handled like AddToGroup.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GpasswdAdd = new(
        @"^user (?<user>\S+) added by \S+ to group (?<group>\S+)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A whole member list replaced through gpasswd; the new members are not captured.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GpasswdSet = new(
        @"^members of group (?<group>\S+) set by \S+ to",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Account deletion by name.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DeleteUser = new(
        @"^delete user '(?<user>[^']+)'",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A UID change, capturing only the new UID.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UidChange = new(
        @"^change user '(?<user>[^']+)' UID from '\d+' to '(?<uid>\d+)'",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A shell change, capturing the new shell, which may be empty.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ShellChange = new(
        @"^change user '(?<user>[^']+)' shell from '[^']*' to '(?<shell>[^']*)'",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Two spellings of a password change, both capturing the account in the group named user.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PasswordChanged = new(
        @"(?:password changed for (?<user>\S+)$|^password for '(?<user>[^']+)' changed by )",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Programs whose lines go to Account, matched exactly and with case.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AccountPrograms = new(StringComparer.Ordinal)
    {
        "useradd", "userdel", "usermod", "groupadd", "groupdel", "groupmod",
        "gpasswd", "passwd", "chpasswd", "newusers",
    };

    /// <summary>
    /// Longest gap over which an "invalid_user" record can be merged into the failed attempt that
    /// follows it.
    /// </summary>
    private static readonly System.TimeSpan InvalidUserDedupe = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Handles one batch: per-entry findings come first, in input order, and brute-force findings
    /// follow, ordered by address. Failure and timeout state changes as entries are read, so entry
    /// order within a batch affects the results.
    /// </summary>
    public IReadOnlyList<LinuxFinding> Evaluate(IEnumerable<LinuxLogEntry> entries, string origin)
    {
        // A null sequence throws; null entries inside it are not checked here.
        ArgumentNullException.ThrowIfNull(entries);
        var findings = new List<LinuxFinding>();
        // Addresses given a failure in this batch. Only these are re-checked for brute force, so
        // an address whose list is already over the threshold is reported again only when it fails
        // again.
        var touched = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries marked unverified are counted and skipped before any rule sees them, so they
            // never add to failures, probes or timeouts.
            if (entry.SenderVerified == false)
            {
                UnverifiedIgnored++;
                continue;
            }
            // The first arm that matches wins. The kernel flag beats the program name, any program
            // whose name starts with "sshd" goes to Ssh, and sudo and su must match exactly.
            var finding = entry switch
            {
                { Kernel: true } => Kernel(entry),
                _ when entry.Program.StartsWith("sshd", StringComparison.Ordinal) => Ssh(entry, touched),
                { Program: "sudo" } => Sudo(entry),
                { Program: "su" } => Su(entry),
                _ when AccountPrograms.Contains(entry.Program) => Account(entry),
                _ => null,
            };
            if (finding != null)
            {
                // Decoy and preauth-hold findings get ResponseAuthorized only when the origin is
                // exactly "journal"; every other finding just receives the origin.
                findings.Add(finding.Rule is DecoyRule or PreauthHoldRule
                    ? finding with
                    {
                        Origin = origin,
                        ResponseAuthorized = origin == "journal",
                    }
                    : finding with
                    {
                        Origin = origin,
                    });
            }
        }
        // Ordinal order makes the order of the findings independent of how the set iterates.
        foreach (var source in touched.Order(StringComparer.Ordinal))
        {
            // A list shorter than the threshold cannot reach it within any window, so the count is
            // skipped.
            if (!failures.TryGetValue(source, out var list) || list.Count < failureThreshold)
            {
                continue;
            }
            // Record keeps the list sorted by time, so the last item is the newest attempt.
            var newest = list[^1].At;
            // Counted from the list itself, over the window ending at the
            // newest attempt.
            var count = list.Count(item => item.At > newest - window);
            // Example: threshold 5, window 10 minutes, failures at minutes 0, 3, 6, 9 and 12.
            // Record dropped minute 0 when minute 12 arrived, and the four left are all after
            // minute 2, so 4 < 5 and there is no finding.
            if (count < failureThreshold)
            {
                continue;
            }
            // Math.Round uses banker's rounding, so a 150-second window reads as 2 minutes and a
            // 90-second window also as 2.
            var minutes = (int)Math.Round(window.TotalMinutes);
            // Target and Source are both the address and the time is the newest attempt;
            // accounts_tried counts distinct account names in the same window as failures.
            findings.Add(new LinuxFinding(
                "ssh_bruteforce",
                "auth.ssh_bruteforce",
                Severity.High,
                string.Create(CultureInfo.InvariantCulture, $"SSH: {count} failed logins from {source} in {minutes} minutes; someone is guessing passwords."),
                source,
                newest)
            {
                Source = source,
                ResponseAuthorized = origin == "journal",
                Origin = origin,
                Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["sender_verified"] = origin == "journal",
                    ["failures"] = count,
                    ["window_seconds"] = (int)window.TotalSeconds,
                    ["accounts_tried"] = list
                        .Where(item => item.At > newest - window)
                        .Select(item => item.User)
                        .Distinct()
                        .Count(),
                },
            });
        }
        return findings;
    }

    private LinuxFinding? Ssh(LinuxLogEntry entry, HashSet<string> touched)
    {
        var message = entry.Message;
        // Messages over 65536 characters are dropped before any pattern runs.
        if (message.Length > 65536)
        {
            return null;
        }
        // A successful login is checked first and ends the line whatever it returns, so it is
        // never counted as a failure.
        var accepted = SshAccepted.Match(message);
        if (accepted.Success)
        {
            return Accepted(entry, accepted);
        }
        // Capacity lines stop here even without a finding, so a timeout line never reaches the
        // failure patterns.
        if (Capacity(entry, message) is (true, var capacity))
        {
            return capacity;
        }
        // The bare pattern needs the whole line in one of its set forms; an address LinuxText.Ip
        // rejects reaches Probe as null, and Probe returns nothing for it.
        var bare = SshBareConnection.Match(message);
        if (bare.Success)
        {
            return Probe(entry, LinuxText.Ip(bare.Groups["source"].Value));
        }
        // Other closed, reset or disconnected [preauth] lines end here; they name no account and
        // are not failures.
        if (SshBenignPreauth.IsMatch(message))
        {
            return null;
        }
        string kind;
        System.Text.RegularExpressions.Match match;
        // SshFailed is tried before SshInvalid, so "Failed password for invalid user x" is
        // recorded as invalid_user_failure, which Record can merge with an earlier invalid_user
        // record.
        if ((match = SshFailed.Match(message)).Success)
        {
            kind = match.Groups["invalid"].Success ? "invalid_user_failure" : "failed";
        }
        else if ((match = SshMaxAttempts.Match(message)).Success)
        {
            // Running out of attempts counts as one more plain failure for the named account.
            kind = "failed";
        }
        else if ((match = SshInvalid.Match(message)).Success || (match = SshDenied.Match(message)).Success)
        {
            // Unknown and refused accounts share one kind; a matching invalid_user_failure within
            // InvalidUserDedupe replaces the record.
            kind = "invalid_user";
        }
        else
        {
            return null;
        }
        // Without a usable address there is nothing to key the failure on, so the line is dropped.
        var source = LinuxText.Ip(match.Groups["source"].Value);
        if (source is null)
        {
            return null;
        }
        var user = LinuxText.Account(match.Groups["user"].Value);
        // Recorded before the decoy check, so a guess at a decoy account also counts toward brute
        // force.
        Record(source, new SshEvent(entry.At, kind, user));
        touched.Add(source);
        // An account nobody has any reason to name is what a decoy is; the
        // rule is off unless Decoys is set.
        if (Decoys is { } decoys)
        {
            // Only SshFailed captures a method; the other patterns pass the fixed text "login
            // attempt".
            var method = match.Groups["method"].Success
                ? LinuxText.Name(match.Groups["method"].Value, 32)
                : "login attempt";
            // Observe decides whether the account is a decoy; a null result means no decoy finding
            // for this line.
            var decoy = decoys.Observe(user, source, "SSH", method, entry.At, false);
            if (decoy is not null)
            {
                return new LinuxFinding(
                    DecoyRule,
                    decoy.Category,
                    decoy.Severity,
                    decoy.Summary,
                    source, entry.At)
                {
                    Source = source,
                    Evidence = decoy.Evidence,
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Connections that ended without trying to sign in. Enough of them from
    /// one address within the window count as probing, reported once per
    /// ProbingRepeat.
    /// </summary>
    private LinuxFinding? Probe(LinuxLogEntry entry, string? source)
    {
        // An address LinuxText.Ip could not read, or a threshold of zero or less, ends here before
        // any state is touched.
        if (source is null || ProbeThreshold <= 0)
        {
            return null;
        }
        if (!probes.TryGetValue(source, out var attempts))
        {
            if (probes.Count >= MaxSources)
            {
                // At the cap, the address whose newest connection is oldest is dropped to make
                // room.
                probes.Remove(probes.MinBy(pair => pair.Value.Count == 0 ? DateTimeOffset.MinValue : pair.Value[^1]).Key);
            }
            probes[source] = attempts = [];
        }
        attempts.Add(entry.At);
        // Counted over the whole window rather than since the previous
        // finding, so a slow sweep and a fast one land in the same place.
        attempts.RemoveAll(at => at <= entry.At - window || at > entry.At);
        if (attempts.Count < ProbeThreshold)
        {
            return null;
        }
        // Suppressed only when the last report is no later than this entry and less than
        // ProbingRepeat before it; an entry dated before the stored report goes on to report and
        // resets the mark.
        if (probesReported.TryGetValue(source, out var reported) && entry.At - reported < ProbingRepeat && entry.At >= reported)
        {
            return null;
        }
        if (probesReported.Count >= MaxSources)
        {
            // Clearing every mark at the cap lets addresses already reported within ProbingRepeat
            // report again.
            probesReported.Clear();
        }
        probesReported[source] = entry.At;
        var count = attempts.Count;
        var minutes = (int)Math.Round(window.TotalMinutes);
        return new LinuxFinding(
            ProbingRule,
            "auth.ssh_probing",
            Severity.Low,
            string.Create(CultureInfo.InvariantCulture, $"SSH: {count} connections from {source} in {minutes} minutes that never tried to sign in; something is examining the SSH server (a scanner reading its version and settings, or a monitoring system)."),
            source,
            entry.At)
        {
            Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["address"] = source,
                ["connections"] = count,
                ["window_seconds"] = (int)window.TotalSeconds,
            },
        };
    }

    /// <summary>
    /// sshd refusing connections because its login slots are full, and
    /// connections held open until sshd timed them out. Handled says the line
    /// was one of these, so nothing else looks at it, even when there is no
    /// finding.
    /// </summary>
    private (bool Handled, LinuxFinding? Finding) Capacity(LinuxLogEntry entry, string message)
    {
        // Slot-exhaustion lines are handled first, then per-address timeouts; anything else
        // returns not handled, so Ssh tries its other rules.
        System.Text.RegularExpressions.Match match;
        if ((match = SshThrottling.Match(message)).Success || (match = SshStartupsDrop.Match(message)).Success)
        {
            // The count from the summary form is kept as the largest value seen, not summed: lines
            // giving 3 and then 7 leave 7. "beginning MaxStartups throttling" carries no count but
            // can still trigger a report.
            if (match.Groups["dropped"].Success && int.TryParse(match.Groups["dropped"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dropped))
            {
                exhaustionDrops = Math.Max(exhaustionDrops, dropped);
            }
            else if (match.Groups["source"].Success)
            {
                // The machine-readable form is one line per dropped connection.
                exhaustionDrops++;
            }
            if (lastExhaustion is { } previous && entry.At - previous < ExhaustionRepeat)
            {
                // Reported at most once per ExhaustionRepeat; the drops keep
                // counting towards the next report.
                return (true, null);
            }
            // The report takes the drops gathered so far and starts a new count from zero.
            lastExhaustion = entry.At;
            var count = exhaustionDrops;
            exhaustionDrops = 0;
            // Ranks addresses by timeouts within SlotHoldWindow of this line, breaking ties by
            // address, and keeps ten. The summary names the first five and the evidence lists all
            // ten.
            var holders = slotHolds
                .Select(pair => (Address: pair.Key, Held: pair.Value.Count(at => at > entry.At - SlotHoldWindow)))
                .Where(pair => pair.Held > 0)
                .OrderByDescending(pair => pair.Held)
                .ThenBy(pair => pair.Address, StringComparer.Ordinal)
                .Take(10)
                .ToList();
            var who = holders.Count == 0
                ? "no address has held a slot until timeout yet"
                : "holding slots: " + string.Join(", ", holders.Take(5).Select(pair => $"{pair.Address} ({pair.Held.ToString(CultureInfo.InvariantCulture)})"));
            // The target is the fixed text "sshd" and no Source is set, because exhaustion belongs
            // to the server, not to one address.
            return (true, new LinuxFinding(
                SlotExhaustionRule,
                "auth.ssh_slot_exhaustion",
                Severity.Critical,
                $"SSH is refusing new connections: every unauthenticated slot (MaxStartups) is taken; {who}.",
                "sshd", entry.At)
            {
                Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["connections_dropped"] = count,
                    ["slot_holders"] = holders.Select(pair => $"{pair.Address}:{pair.Held.ToString(CultureInfo.InvariantCulture)}").ToArray(),
                    ["slot_hold_window_seconds"] = (int)SlotHoldWindow.TotalSeconds,
                },
            });
        }
        // The two timeout forms are tried in order; if neither matches, the line is not a capacity
        // line.
        if (!(match = SshPreauthTimeout.Match(message)).Success && !(match = SshBannerTimeout.Match(message)).Success)
        {
            return (false, null);
        }
        var source = LinuxText.Ip(match.Groups["source"].Value);
        if (source is null)
        {
            // A timeout with an unreadable address is still handled, so it cannot fall through to
            // the failure patterns.
            return (true, null);
        }
        if (!slotHolds.TryGetValue(source, out var times))
        {
            if (slotHolds.Count >= MaxSources)
            {
                // The matching report time is evicted too, so a returning address starts with no
                // suppression.
                var oldest = slotHolds.MinBy(pair => pair.Value.Count == 0 ? DateTimeOffset.MinValue : pair.Value[^1]);
                slotHolds.Remove(oldest.Key);
                slotHoldReported.Remove(oldest.Key);
            }
            slotHolds[source] = times = [];
        }
        // Drops times older than SlotHoldWindow before adding; the sort keeps out-of-order
        // arrivals in order, so the trim below removes the oldest.
        times.RemoveAll(at => at < entry.At - SlotHoldWindow);
        times.Add(entry.At);
        times.Sort();
        if (times.Count > MaxEventsPerSource)
        {
            times.RemoveRange(0, times.Count - MaxEventsPerSource);
        }
        // Example with threshold 4: timeouts at minutes 0, 2, 5 and 9 report at 9; one at 12 is
        // suppressed, being within 15 minutes of that report; one at 25 prunes everything before
        // 10, leaves 2 and reports nothing.
        if (times.Count < SlotHoldThreshold)
        {
            return (true, null);
        }
        var minutes = (int)Math.Round(SlotHoldWindow.TotalMinutes);
        // Checked only after the threshold is met, so the report mark is set only by a reporting
        // line.
        if (slotHoldReported.TryGetValue(source, out var reported) && entry.At - reported < SlotHoldWindow)
        {
            // The hold was already reported; one finding a SlotHoldWindow is
            // the whole report, not one per connection.
            return (true, null);
        }
        slotHoldReported[source] = entry.At;
        return (true, new LinuxFinding(
            PreauthHoldRule,
            "auth.ssh_preauth_hold",
            Severity.High,
            string.Create(CultureInfo.InvariantCulture, $"SSH: {source} held {times.Count} unauthenticated connections until sshd timed them out in {minutes} minutes; it is filling sshd's login slots."),
            source,
            entry.At)
        {
            Source = source,
            Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["timeouts"] = times.Count,
                ["window_seconds"] = (int)SlotHoldWindow.TotalSeconds,
            },
        });
    }

    private void Record(string source, SshEvent attempt)
    {
        if (!failures.TryGetValue(source, out var list))
        {
            if (failures.Count >= MaxSources)
            {
                // Eviction at the cap works as in Probe: the address whose newest failure is
                // oldest goes.
                var oldest = failures.MinBy(pair => pair.Value.Count == 0 ? DateTimeOffset.MinValue : pair.Value[^1].At);
                failures.Remove(oldest.Key);
            }
            failures[source] = list = [];
        }
        // Keeps attempts within window of this one; an attempt exactly a window old stays here but
        // is not counted by Evaluate, which uses a strict comparison.
        list.RemoveAll(item => item.At < attempt.At - window);
        // sshd logs an invalid user and then the failed attempt for it. Only
        // an exact account match within the dedupe interval collapses; two
        // different accounts stay separate guesses.
        if (attempt.Kind == "invalid_user_failure")
        {
            // Searches back from the newest and stops at the first record more than
            // InvalidUserDedupe older. Example: "Invalid user admin" at 10:00:00 and then a
            // failure for admin at 10:00:02 leave one record; at 10:00:05 there would be two.
            for (var index = list.Count - 1; index >= 0; index--)
            {
                if (attempt.At - list[index].At > InvalidUserDedupe)
                {
                    break;
                }
                if (list[index].Kind == "invalid_user" && list[index].User == attempt.User)
                {
                    list.RemoveAt(index);
                    break;
                }
            }
        }
        list.Add(attempt);
        // Order by observed time, not arrival order: the window is dated
        // from the newest attempt.
        if (list.Count > 1 && list[^2].At > attempt.At)
        {
            // Sorts only when the new attempt is older than the previous last one, which is the
            // only case that breaks the order.
            list.Sort((left, right) => left.At.CompareTo(right.At));
        }
        if (list.Count > MaxEventsPerSource)
        {
            // Trims the oldest so the newest MaxEventsPerSource remain.
            list.RemoveRange(0, list.Count - MaxEventsPerSource);
        }
    }

    private LinuxFinding? Accepted(LinuxLogEntry entry, System.Text.RegularExpressions.Match match)
    {
        var source = LinuxText.Ip(match.Groups["source"].Value);
        // A finding is made only when a source is parsed, knownSources is set and Learn returns
        // true for this address and time.
        if (source is null || knownSources is null || !knownSources.Learn(source, entry.At))
        {
            return null;
        }
        var user = LinuxText.Account(match.Groups["user"].Value);
        var method = LinuxText.Name(match.Groups["method"].Value, 32);
        // The target pairs the account with KnownLoginSources.Network of the address, not with the
        // bare address.
        return new LinuxFinding(
            "ssh_new_source",
            "auth.ssh_new_source",
            Severity.Medium,
            $"SSH: {user} logged in from {source} ({method}), an address that has not logged in to this host before.",
            user + "@" + KnownLoginSources.Network(source),
            entry.At)
        {
            Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["address"] = source,
                ["method"] = method,
            },
        };
    }

    private static LinuxFinding? Sudo(LinuxLogEntry entry)
    {
        // The user name precedes the colon; the command after it is ignored.
        var wrong = SudoWrongPassword.Match(entry.Message);
        // The count is parsed with NumberStyles.None; if it does not parse, the line goes on to
        // the refusal check below.
        if (wrong.Success && int.TryParse(wrong.Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var attempts))
        {
            var user = LinuxText.Account(wrong.Groups["user"].Value);
            return new LinuxFinding(
                "sudo_failure",
                "auth.sudo_failure",
                Severity.Medium,
                $"sudo: {user} entered a wrong password {LinuxText.Count(attempts, "time", "times")}.",
                user,
                entry.At)
            {
                Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["attempts"] = attempts,
                },
            };
        }
        // All three refusal wordings give the rule sudo_refused under the same category as wrong
        // passwords.
        var refused = SudoNotAllowed.Match(entry.Message);
        if (refused.Success)
        {
            var user = LinuxText.Account(refused.Groups["user"].Value);
            return new LinuxFinding(
                "sudo_refused",
                "auth.sudo_failure",
                Severity.Medium,
                $"sudo: {user} tried to run a command as another user without being allowed to.",
                user,
                entry.At);
        }
        return null;
    }

    private static LinuxFinding? Su(LinuxLogEntry entry)
    {
        // Only "FAILED SU" lines count; other su lines give nothing.
        var match = SuFailed.Match(entry.Message);
        if (!match.Success)
        {
            return null;
        }
        var user = LinuxText.Account(match.Groups["user"].Value);
        var target = LinuxText.Account(match.Groups["target"].Value);
        // The target is "caller>target", so failures toward different target accounts stay apart.
        return new LinuxFinding(
            "su_failure",
            "auth.su_failure",
            Severity.Medium,
            $"su: {user} failed to switch to {target} (wrong password).",
            user + ">" + target,
            entry.At);
    }

    /// <summary>
    /// Tries the patterns in a fixed order and returns the first match; any of the listed programs
    /// may produce any of these findings except new_group.
    /// </summary>
    private static LinuxFinding? Account(LinuxLogEntry entry)
    {
        var message = entry.Message;
        System.Text.RegularExpressions.Match match;
        if ((match = NewUser.Match(message)).Success)
        {
            // Built through the public builder, so parsed lines and direct callers get the same
            // finding.
            return NewUserFinding(
                LinuxText.Account(match.Groups["name"].Value), match.Groups["uid"].Value, entry.At);
        }
        // Both membership forms build the same finding through GroupAddFinding.
        if ((match = AddToGroup.Match(message)).Success || (match = GpasswdAdd.Match(message)).Success)
        {
            return GroupAddFinding(
                LinuxText.Account(match.Groups["user"].Value), LinuxText.Account(match.Groups["group"].Value), entry.At);
        }
        if ((match = GpasswdSet.Match(message)).Success)
        {
            var group = LinuxText.Account(match.Groups["group"].Value);
            // Membership is not parsed, so severity depends only on the group's name.
            var privileged = PrivilegedGroups.Contains(group);
            return new LinuxFinding(
                "group_set",
                "host.account_change",
                privileged ? Severity.High : Severity.Medium,
                privileged
                    ? $"Accounts: the members of the group {group}, which can act as root, were replaced."
                    : $"Accounts: the members of the group {group} were replaced.",
                group,
                entry.At);
        }
        if ((match = UidChange.Match(message)).Success)
        {
            var user = LinuxText.Account(match.Groups["user"].Value);
            var uid = match.Groups["uid"].Value;
            // Only the exact text "0" counts as root's UID and gives the Critical finding.
            return uid == "0"
                ? new LinuxFinding(
                    "uid_zero",
                    "host.account_change",
                    Severity.Critical,
                    $"Accounts: the user id of {user} was changed to 0, which gives it full control of this host.",
                    user,
                    entry.At)
                : new LinuxFinding(
                    "uid_change",
                    "host.account_change",
                    Severity.Medium,
                    $"Accounts: the user id of {user} was changed to {uid}.",
                    user,
                    entry.At);
        }
        if ((match = ShellChange.Match(message)).Success)
        {
            var user = LinuxText.Account(match.Groups["user"].Value);
            var shell = match.Groups["shell"].Value;
            // A shell ending in /nologin or /false disables login, so that change gives no
            // finding.
            if (shell.EndsWith("/nologin", StringComparison.Ordinal) || shell.EndsWith("/false", StringComparison.Ordinal))
            {
                return null;
            }
            return new LinuxFinding(
                "shell_change",
                "host.account_change",
                Severity.Medium,
                $"Accounts: {user} was given the login shell {LinuxText.Name(shell, 64)}.",
                user,
                entry.At);
        }
        if ((match = DeleteUser.Match(message)).Success)
        {
            var user = LinuxText.Account(match.Groups["user"].Value);
            return new LinuxFinding(
                "user_deleted",
                "host.account_change",
                Severity.Medium,
                $"Accounts: the user account {user} was deleted.",
                user,
                entry.At);
        }
        // A group-creation line is accepted only when its program is groupadd.
        if (entry.Program == "groupadd" && (match = NewGroup.Match(message)).Success)
        {
            var group = LinuxText.Account(match.Groups["group"].Value);
            var gid = match.Groups["gid"].Value;
            // A GID of exactly "0" is rated High; other new groups are rated Medium.
            return gid == "0"
                ? new LinuxFinding(
                    "new_group",
                    "host.account_change",
                    Severity.High,
                    $"Accounts: a new group {group} was created with group id 0, the root group's.",
                    group,
                    entry.At)
                : new LinuxFinding(
                    "new_group",
                    "host.account_change",
                    Severity.Medium,
                    $"Accounts: a new group {group} was created.",
                    group,
                    entry.At);
        }
        if ((match = PasswordChanged.Match(message)).Success)
        {
            // Both spellings fill the user group; a change to root's password is rated High,
            // others Medium.
            var user = LinuxText.Account(match.Groups["user"].Value);
            return new LinuxFinding(
                "password_changed",
                "host.account_change",
                user == "root" ? Severity.High : Severity.Medium,
                $"Accounts: the password of {user} was changed.",
                user,
                entry.At);
        }
        return null;
    }

    /// <summary>
    /// The finding for a new user account, reachable without going through
    /// the parser.
    /// </summary>
    public static LinuxFinding NewUserFinding(string user, string uid, DateTimeOffset at)
    {
        // A UID of exactly "0" is rated Critical; other new accounts are rated High, and the UID
        // text is passed through LinuxText.Name before it is shown.
        return uid == "0"
            ? new LinuxFinding(
                "new_user",
                "host.new_user",
                Severity.Critical,
                $"Accounts: a new user account {user} was created with user id 0, which gives it full control of this host.",
                user,
                at)
            : new LinuxFinding(
                "new_user",
                "host.new_user",
                Severity.High,
                $"Accounts: a new user account {user} was created (user id {LinuxText.Name(uid, 10)}).",
                user,
                at);
    }

    /// <summary>
    /// The finding for an account added to a group, rated by whether the
    /// group is one of PrivilegedGroups; reachable without going through the
    /// parser.
    /// </summary>
    public static LinuxFinding GroupAddFinding(string user, string group, DateTimeOffset at)
    {
        // The group is looked up in PrivilegedGroups exactly and with case, so a group in a
        // different case is rated Medium.
        return PrivilegedGroups.Contains(group)
            ? new LinuxFinding(
                "group_add",
                "host.account_change",
                Severity.High,
                $"Accounts: {user} was added to the group {group}, which can act as root.",
                user + ">" + group,
                at)
            : new LinuxFinding(
                "group_add",
                "host.account_change",
                Severity.Medium,
                $"Accounts: {user} was added to the group {group}.",
                user + ">" + group,
                at);
    }

    private static LinuxFinding? Kernel(LinuxLogEntry entry)
    {
        // A module loaded within BootGrace of start-up belongs to the boot,
        // not to an event; the message's own clock says which it is.
        if (entry.SinceBoot is { } since && since < BootGrace)
        {
            // An entry with no SinceBoot is never skipped as part of the boot.
            return null;
        }
        System.Text.RegularExpressions.Match match;
        if ((match = ModuleTaint.Match(entry.Message)).Success)
        {
            var module = LinuxText.Name(match.Groups["module"].Value, 64);
            var what = match.Groups["what"].Value;
            // The "what" alternatives in ModuleTaint are told apart by their opening words; a
            // staging-directory line is the only one left for the last arm.
            var why = what switch
            {
                _ when what.StartsWith("loading out-of-tree", StringComparison.Ordinal) => "it is not part of the kernel's own tree",
                _ when what.StartsWith("module verification", StringComparison.Ordinal) => "it has no valid signature",
                _ when what.StartsWith("module license", StringComparison.Ordinal) => "its licence is not open source",
                _ => "it is from the kernel's staging area",
            };
            return ModuleFinding(module, $"Kernel: the module {module} was loaded after start-up and marked the kernel as tainted ({why}).", entry.At);
        }
        // The module is not captured; the finding names the program that asked for the load.
        if ((match = LockdownRefused.Match(entry.Message)).Success)
        {
            var program = LinuxText.Name(match.Groups["program"].Value, 64);
            return new LinuxFinding(
                "kernel_module_refused",
                "host.kernel_module",
                Severity.Medium,
                $"Kernel: {program} tried to load an unsigned kernel module; lockdown refused it.",
                program,
                entry.At);
        }
        return null;
    }

    /// <summary>
    /// Separate from Kernel for the same reason as NewUserFinding: it can be
    /// reached without going through the parser.
    /// </summary>
    public static LinuxFinding ModuleFinding(string module, string summary, DateTimeOffset at)
        => new(
            "kernel_module",
            "host.kernel_module",
            Severity.Medium,
            summary,
            module,
            at);
}

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Response;

/// <summary>One program whose live firewall rules disagree with the applied policy.</summary>
/// <param name="Id">The application identifier.</param>
/// <param name="Program">The path the rules name.</param>
/// <param name="PinnedSha256">The program's pinned SHA-256.</param>
/// <param name="ActualSha256">The program's SHA-256 now, or <c>null</c> when it cannot be read.</param>
/// <param name="Enforced"><c>true</c> when the rules are present, owned, unreplaced and cover every profile.</param>
/// <param name="Problems">Every difference found, for the finding.</param>
public sealed record IsolatedApplicationStatus(
    string Id,
    string Program,
    string PinnedSha256,
    string? ActualSha256,
    bool Enforced,
    IReadOnlyList<string> Problems);

/// <summary>
/// Keeps two outbound and two inbound Windows Filtering Platform rules per isolated program,
/// keyed by the program's path, and reads them back to prove the isolation is held.
/// </summary>
/// <remarks>
/// Every rule is owned: identified by its display name, its description and its exact program,
/// so the owner never deletes a rule it did not create. The block is not conditional on the
/// program's identity — Windows checks the rule's program path and does not hash the file, so
/// a program replaced under the same path stays blocked. That and any other difference
/// from what the policy declared is reported as an enforcement finding.
/// </remarks>
public sealed class WindowsApplicationIsolation
{
    /// <summary>The prefix of every rule the owner keeps.</summary>
    public const string RulePrefix = "LansaVio isolate ";

    /// <summary>The description a rule must carry to be recognised as ours.</summary>
    public const string Description = "LansaVio application isolation: all network traffic of this program is blocked; owned by the LansaVio isolation policy";

    /// <summary>
    /// The id is limited to a lowercase letter or digit followed by at most 47 letters, digits or
    /// hyphens, so a name of a rule the owner did not make, or one padded with extra words, never
    /// yields an id to act on.
    /// </summary>
    private static readonly Regex OwnedName = new("^LansaVio isolate ([a-z0-9][a-z0-9-]{0,47}) (in|out)$", RegexOptions.CultureInvariant);

    private readonly ICommandRunner runner;

    /// <summary>Initializes an instance over the system firewall commands.</summary>
    /// <param name="runner">The runner used to run them.</param>
    /// <param name="netsh">The path of <c>netsh.exe</c>; the system directory's when omitted.</param>
    /// <param name="powershell">The path of Windows PowerShell; the system directory's when omitted.</param>
    public WindowsApplicationIsolation(ICommandRunner runner, string? netsh = null, string? powershell = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        this.runner = runner;
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // An empty system folder would make the tool paths relative and resolve against the
        // working directory, so the usual Windows location is used instead.
        if (system.Length == 0)
        {
            system = @"C:\Windows\System32";
        }
        Netsh = netsh ?? Path.Combine(system, "netsh.exe");
        PowerShell = powershell ?? Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
    }

    /// <summary>The path of the <c>netsh</c> used to add and remove rules.</summary>
    public string Netsh { get; }

    /// <summary>The path of the Windows PowerShell used to read the rules back.</summary>
    public string PowerShell { get; }

    /// <summary>The name of one of a program's rules.</summary>
    /// <param name="id">The application identifier.</param>
    /// <param name="direction"><c>in</c> or <c>out</c>.</param>
    public static string RuleName(string id, string direction) =>
        RulePrefix + id + " " + direction;

    /// <summary>The arguments that add one rule, blocking all traffic of the program in a direction.</summary>
    /// <param name="application">The application.</param>
    /// <param name="direction"><c>in</c> or <c>out</c>.</param>
    public static IReadOnlyList<string> AddArguments(IsolatedApplication application, string direction)
    {
        return
        [
            "advfirewall", "firewall", "add", "rule",
            "name=" + RuleName(application.Id, direction),
            "dir=" + direction,
            "action=block",
            "program=" + application.Program,
            "enable=yes",
            "profile=any",
            "description=" + Description,
        ];
    }

    /// <summary>The arguments that remove one rule by its exact name.</summary>
    /// <param name="name">The full rule name.</param>
    public static IReadOnlyList<string> DeleteArguments(string name)
    {
        return ["advfirewall", "firewall", "delete", "rule", "name=" + name];
    }

    /// <summary>Applies the policy: removes and recreates every owned rule, then removes the rest.</summary>
    /// <param name="policy">What to isolate.</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>Which rules were applied and which were removed.</returns>
    public async Task<string> ApplyAsync(ApplicationIsolationPolicy policy, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(policy);
        List<string> changes = [];
        foreach (IsolatedApplication application in policy.Applications)
        {
            foreach (string direction in new[] { "out", "in" })
            {
                // The delete's result is ignored: on a first apply there is no rule to delete, and
                // deleting first keeps exactly one rule per name instead of adding a duplicate on
                // each apply.
                await runner.RunAsync(Netsh, DeleteArguments(RuleName(application.Id, direction)), null, token)
                    .ConfigureAwait(false);
                CommandResult added = await runner.RunAsync(Netsh, AddArguments(application, direction), null, token)
                    .ConfigureAwait(false);
                if (added.ExitCode != 0)
                {
                    throw new BlockExecutorException("netsh could not add " + RuleName(application.Id, direction) + " (" + added.Describe() + ")");
                }
            }
            changes.Add("isolated " + application.Id);
        }
        // Read back after adding, so the leftover scan sees the firewall as it now is, not as it
        // was before this apply.
        IsolationObservation present = await ObserveAsync(token).ConfigureAwait(false);
        HashSet<string> wanted = policy.Applications.Select(application => application.Id).ToHashSet(StringComparer.Ordinal);
        // Distinct keeps a name held by several rules from being deleted twice; the delete by name
        // already removes every rule with it.
        foreach (string name in present.Rules.Where(IsOwned).Select(rule => rule.Name).Distinct(StringComparer.Ordinal))
        {
            // IsOwned has already matched the name, so group 1 always holds the id here.
            string id = OwnedName.Match(name).Groups[1].Value;
            // Rules of programs still in the policy were just recreated above, so only rules of
            // dropped programs are removed.
            if (wanted.Contains(id))
            {
                continue;
            }
            CommandResult removed = await runner.RunAsync(Netsh, DeleteArguments(name), null, token).ConfigureAwait(false);
            if (removed.ExitCode != 0)
            {
                throw new BlockExecutorException("netsh could not remove " + name + " (" + removed.Describe() + ")");
            }
            changes.Add("removed " + name);
        }
        return changes.Count == 0 ? "no program is isolated" : string.Join("; ", changes);
    }

    /// <summary>Whether a rule is one this owner keeps.</summary>
    /// <param name="rule">A rule reported by the firewall.</param>
    public static bool IsOwned(ObservedRule rule) =>
        OwnedName.IsMatch(rule.Name) && rule.Description == Description;

    /// <summary>Reads the owned rules and the profile state back from the firewall's policy store.</summary>
    /// <param name="token">A cancellation token.</param>
    /// <returns>What the firewall holds now.</returns>
    public async Task<IsolationObservation> ObserveAsync(CancellationToken token)
    {
        CommandResult result = await runner.RunAsync(PowerShell, ObserveArguments, null, token).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new BlockExecutorException("the firewall rules cannot be read (" + result.Describe() + ")");
        }
        return ParseObservation(result.StandardOutput);
    }

    /// <summary>Parses the firewall's report.</summary>
    /// <param name="json">The output of <see cref="ObserveScript" />.</param>
    public static IsolationObservation ParseObservation(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Missing or non-string fields read as empty text, so a rule lacking one fails the
            // comparisons in Evaluate rather than throwing here.
            ObservedRule[] rules = Items(root, "rules").Select(rule => new ObservedRule(
                Text(rule, "name"),
                Text(rule, "enabled") == "True",
                Text(rule, "direction"),
                Text(rule, "action"),
                Text(rule, "profile"),
                Text(rule, "description"),
                Text(rule, "program"))).ToArray();
            ObservedProfile[] profiles = Items(root, "profiles").Select(profile => new ObservedProfile(
                Text(profile, "name"),
                Text(profile, "enabled") == "True",
                Text(profile, "allowLocalRules") != "False")).ToArray();
            return new IsolationObservation(rules, profiles);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new BlockExecutorException("the firewall rules were not reported in the expected form");
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement root, string name)
    {
        JsonElement element = root.GetProperty(name);
        // ConvertTo-Json writes a one-element collection as a bare object and an empty one as
        // null, so all three forms are read as a list.
        return element.ValueKind switch
        {
            JsonValueKind.Array => element.EnumerateArray().ToArray(),
            JsonValueKind.Object => [element],
            JsonValueKind.Null => Array.Empty<JsonElement>(),
            _ => throw new InvalidOperationException(),
        };
    }

    private static string Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";
    }

    /// <summary>Judges what the firewall holds against the policy.</summary>
    /// <param name="policy">The policy.</param>
    /// <param name="observation">What the firewall reported.</param>
    /// <param name="sha256Of">The SHA-256 of a file, or <c>null</c> when the file cannot be read.</param>
    /// <returns>One status per isolated program.</returns>
    public static IReadOnlyList<IsolatedApplicationStatus> Evaluate(
        ApplicationIsolationPolicy policy,
        IsolationObservation observation,
        Func<string, string?> sha256Of)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(sha256Of);
        List<string> general = [];
        // Every profile is checked because the rules use profile=any; a profile that is off or
        // ignores local rules leaves the program reachable on that network.
        foreach (string name in new[] { "Domain", "Private", "Public" })
        {
            ObservedProfile? profile = observation.Profiles.FirstOrDefault(
                candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                general.Add("the " + name + " firewall profile was not reported");
            }
            else if (!profile.Enabled)
            {
                general.Add("the " + name + " firewall profile is off, so no rule is enforced on it");
            }
            else if (!profile.AllowsLocalRules)
            {
                general.Add("policy on the " + name + " profile ignores local rules");
            }
        }
        List<IsolatedApplicationStatus> statuses = [];
        foreach (IsolatedApplication application in policy.Applications)
        {
            // Profile problems are copied into every program's list, so one disabled profile makes
            // every program not enforced.
            List<string> problems = new(general);
            foreach ((string direction, string reportedDirection) in new[] { ("out", "Outbound"), ("in", "Inbound") })
            {
                string name = RuleName(application.Id, direction);
                ObservedRule[] matching = observation.Rules.Where(rule => rule.Name == name).ToArray();
                // Both none and more than one rule with the name count as not enforced, since a
                // duplicate may differ from the one checked.
                if (matching.Length != 1)
                {
                    problems.Add(matching.Length == 0 ? "no rule " + name : matching.Length + " rules named " + name);
                    continue;
                }
                ObservedRule rule = matching[0];
                if (rule.Description != Description)
                {
                    problems.Add(name + " is not owned by LansaVio");
                }
                if (!rule.Enabled)
                {
                    problems.Add(name + " is disabled");
                }
                if (rule.Action != "Block" || rule.Direction != reportedDirection)
                {
                    problems.Add(name + " is not an " + reportedDirection.ToLowerInvariant() + " block");
                }
                if (rule.Profile != "Any")
                {
                    problems.Add(name + " does not cover every profile (" + rule.Profile + ")");
                }
                // Windows compares program paths without case, so a different case alone is not
                // reported.
                if (!string.Equals(rule.Program, application.Program, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add(name + " names another program");
                }
            }
            string? actual = sha256Of(application.Program);
            if (actual is null)
            {
                problems.Add("the program cannot be read at " + application.Program);
            }
            else if (actual != application.Sha256)
            {
                // A replaced program still counts as not enforced even though the path-based block
                // still applies to it.
                problems.Add("the program was replaced: its SHA-256 is not the pinned one (it stays blocked)");
            }
            statuses.Add(new IsolatedApplicationStatus(
                application.Id,
                application.Program,
                application.Sha256,
                actual,
                problems.Count == 0,
                problems));
        }
        return statuses;
    }

    /// <summary>The arguments that read the firewall's rules and profiles back.</summary>
    public static IReadOnlyList<string> ObserveArguments { get; } =
    [
        "-NoProfile", "-NonInteractive", "-Command", ObserveScript,
    ];

    /// <summary>
    /// Reads this owner's rules and the three profiles back from the firewall's policy store.
    /// </summary>
    /// <remarks>
    /// The owner's own name prefix selects the rules, whatever their description: a rule whose
    /// description has been changed is reported too, so its defects are named, but
    /// <see cref="IsOwned" /> refuses it, so it is never silently corrected or deleted.
    /// <c>PolicyStore ActiveStore</c> is the firewall itself, not this user's saved settings,
    /// so what is read is what is enforced.
    /// </remarks>
    public const string ObserveScript =
        "$ErrorActionPreference='Stop';" +
        "$rules=@(Get-NetFirewallRule -PolicyStore ActiveStore -DisplayName 'LansaVio isolate *' -ErrorAction SilentlyContinue | ForEach-Object {" +
        "$f=$_ | Get-NetFirewallApplicationFilter;" +
        "[pscustomobject]@{name=[string]$_.DisplayName;enabled=[string]$_.Enabled;direction=[string]$_.Direction;action=[string]$_.Action;profile=[string]$_.Profile;description=[string]$_.Description;program=[string]$f.Program}});" +
        "$profiles=@(Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object {[pscustomobject]@{name=[string]$_.Name;enabled=[string]$_.Enabled;allowLocalRules=[string]$_.AllowLocalFirewallRules}});" +
        "[pscustomobject]@{rules=$rules;profiles=$profiles} | ConvertTo-Json -Depth 4 -Compress";
}

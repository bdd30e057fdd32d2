/*
 * Parses the isolation subcommand from the argument list and routes it. Set and remove edit the
 * machine policy through ApplicationIsolationStore and then ask the firewall helper to enforce it,
 * while apply only asks the helper. Status loads the policy, observes the firewall and prints a
 * JSON verdict. Options are parsed before dispatch, so a malformed option fails for every action,
 * and set, remove and apply require elevation while status does not. Exit code 0 means success,
 * and NotEnforced means a helper refusal or at least one reported problem.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>
/// The <c>isolation</c> command: <c>set</c> pins a program to its SHA-256 and
/// names it in the machine isolation policy, <c>remove</c> takes it out again,
/// <c>apply</c> enforces the policy through the firewall helper, and
/// <c>status</c> answers, from any account, whether every isolated program is
/// enforced (exit 0) or what is wrong with it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ApplicationIsolationCommand
{
    /// <summary>
    /// Exit code for a helper refusal or any status problem; argument and elevation errors throw
    /// instead of returning a code.
    /// </summary>
    public const int NotEnforced = 3;

    public static readonly string[] Usage =
    [
        "       lansavio-agent isolation status [--id <id> [--program <exe>] [--sha256 <hex>]]   (any account: exit 0 only when enforced)",
        "       lansavio-agent isolation set --id <id> --program <exe> [--sha256 <hex>]   (elevated: cut one program off the network)",
        "       lansavio-agent isolation remove --id <id> | isolation apply   (elevated: lift one isolation | enforce the policy again)",
    ];

    /// <summary>The <c>isolation</c> command:
    /// <c>set</c>/<c>remove</c> change the policy file then apply;
    /// <c>status</c> reads the file, observes the firewall and answers;
    /// <c>apply</c> runs the helper.</summary>
    public static async Task<int> RunAsync(
        string[] args,
        TextWriter output,
        ApplicationIsolationStore? store = null,
        WindowsApplicationIsolation? firewall = null,
        FirewallHelperClient? helper = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Null parameters fall back to the real store, firewall observer and helper client, so a
        // caller passes an instance only to replace one of them.
        store ??= new ApplicationIsolationStore();
        firewall ??= new WindowsApplicationIsolation(ProcessCommandRunner.Default, null, null);
        helper ??= new FirewallHelperClient(null, null);
        // args[0] is not examined here; the action word is args[1], and a lone argument gives the
        // empty string, which reaches default and throws.
        var action = args.Length > 1 ? args[1] : "";
        // Parsing happens before the switch, so an unknown flag or a flag with no value throws
        // even for status.
        var options = Options(args);
        switch (action)
        {
            case "status":
                return await StatusAsync(options, output, store, firewall).ConfigureAwait(false);
            case "set":
            {
                RequireAdministrator();
                var id = Required(options, "--id");
                // An id that fails IsId is rejected before the program path is examined or hashed.
                if (!ApplicationIsolationPolicy.IsId(id))
                {
                    throw new ArgumentException("--id is 1 to 48 lowercase letters, digits or dashes");
                }
                var program = Required(options, "--program");
                // The path is checked against the file attribute lookup and the Windows folder;
                // any non-null refusal text stops set before hashing.
                var refusal = IsolatedProgramPath.Refusal(
                    program, IsolatedProgramPath.AttributesOf,
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (refusal is not null)
                {
                    throw new ArgumentException("refused: " + refusal);
                }
                // The hash of the file as it is now becomes the pin stored in the policy; a null
                // from Sha256Of means the file could not be read.
                var actual = IsolatedProgramPath.Sha256Of(program)
                    ?? throw new ArgumentException("the program cannot be read: " + program);
                // The comparison is ordinal, so a hex string that differs from actual only in
                // letter case is still refused.
                if (options.TryGetValue("--sha256", out var expected)
                    && !string.Equals(expected, actual, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "refused: " + program + " has SHA-256 " + actual + ", not the expected " + expected);
                }
                // Load throws BlockExecutorException if the existing file fails its ACL or parse
                // check; set does not catch it, so nothing is saved.
                var policy = store.Load().With(new IsolatedApplication(id, program, actual));
                store.Save(policy);
                output.WriteLine(
                    "isolation: policy now names " + string.Join(", ", policy.Applications.Select(a => a.Id)));
                // The policy is saved before the helper runs, so a helper refusal leaves the new
                // entry recorded while the command exits NotEnforced.
                return await ApplyAsync(output, helper).ConfigureAwait(false);
            }
            case "remove":
            {
                RequireAdministrator();
                var id = Required(options, "--id");
                var policy = store.Load();
                // Removing an id the policy lacks is not an error: nothing is saved, but apply
                // still runs.
                if (policy.Find(id) is null)
                {
                    output.WriteLine("isolation: the policy does not name " + id);
                }
                else
                {
                    store.Save(policy.Without(id));
                    output.WriteLine("isolation: " + id + " removed from the policy");
                }
                return await ApplyAsync(output, helper).ConfigureAwait(false);
            }
            case "apply":
                RequireAdministrator();
                return await ApplyAsync(output, helper).ConfigureAwait(false);
            default:
                throw new ArgumentException("isolation needs status, set, remove or apply");
        }
    }

    /// <summary>Run the helper, translating its refusal into the exit
    /// code and the user's wording.</summary>
    static async Task<int> ApplyAsync(TextWriter output, FirewallHelperClient helper)
    {
        // The helper's reply text is printed as it comes; only BlockExecutorException becomes
        // NotEnforced, and other exceptions propagate.
        try
        {
            output.WriteLine("isolation: " + await helper.IsolateAsync(CancellationToken.None).ConfigureAwait(false));
            return 0;
        }
        catch (BlockExecutorException e)
        {
            output.WriteLine("isolation: " + e.Message);
            return NotEnforced;
        }
    }

    /// <summary>The whole-policy verdict, under any account. One isolated
    /// program may be selected with <c>--id</c>; then --program and --sha256
    /// narrow that program further. Enforced exits 0; anything else exits 3
    /// (<see cref="NotEnforced"/>) with every reason.</summary>
    public static async Task<int> StatusAsync(
        IReadOnlyDictionary<string, string> options,
        TextWriter output,
        ApplicationIsolationStore store,
        WindowsApplicationIsolation firewall,
        Func<string, string>? sha256Of = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        List<string> problems = [];
        // Starts empty so that, when loading or observing fails, no program is evaluated and the
        // verdict rests on the exception message.
        IReadOnlyList<IsolatedApplicationStatus> statuses = [];
        try
        {
            var policy = store.Load();
            var observation = await firewall.ObserveAsync(CancellationToken.None).ConfigureAwait(false);
            statuses = WindowsApplicationIsolation.Evaluate(
                policy, observation, sha256Of ?? IsolatedProgramPath.Sha256Of);
        }
        catch (BlockExecutorException e)
        {
            // The failure is recorded as a problem rather than rethrown, so status still prints
            // its JSON and exits NotEnforced.
            problems.Add(e.Message);
        }
        var shown = statuses;
        if (options.TryGetValue("--id", out var id))
        {
            // Exact ordinal match on Id. --program and --sha256 given without --id pass Options
            // but are ignored.
            shown = [.. statuses.Where(status => status.Id == id)];
            // Added only when nothing else failed, so a load failure, which also leaves shown
            // empty, is not reported as a missing id too.
            if (shown.Count == 0 && problems.Count == 0)
            {
                problems.Add("the isolation policy does not name " + id);
            }
            foreach (var selected in shown)
            {
                // Paths are compared ignoring case, unlike the ordinal SHA-256 comparison below.
                if (options.TryGetValue("--program", out var program)
                    && !string.Equals(program, selected.Program, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add(id + " isolates " + selected.Program + ", not " + program);
                }
                if (options.TryGetValue("--sha256", out var sha256)
                    && !string.Equals(sha256, selected.PinnedSha256, StringComparison.Ordinal))
                {
                    problems.Add(
                        id + " pins SHA-256 " + selected.PinnedSha256 + ", not " + sha256);
                }
            }
        }
        // Only shown statuses count, so with --id another program's failure does not change the
        // exit code. For example, a status with id browser and problem "no rule" adds "browser: no
        // rule".
        problems.AddRange(shown.Where(status => !status.Enforced)
            .SelectMany(status => status.Problems.Select(p => status.Id + ": " + p)));
        // An empty policy, observed without error, has no problems and is enforced.
        var enforced = problems.Count == 0;
        // Round-trips the status-file JSON into a sorted dictionary so the same shape is printed.
        // Its enforced field reflects only the per-program flags, so it is overwritten, and
        // problems and checkedBy are then added.
        var statusDocument = JsonSerializer.Deserialize<System.Collections.Generic.SortedDictionary<string, JsonElement>>(
            ApplicationIsolationStore.StatusJson(shown, enforced ? "enforced" : "NOT enforced", DateTimeOffset.UtcNow));
        statusDocument!["enforced"] = JsonSerializer.SerializeToElement(enforced);
        statusDocument["problems"] = JsonSerializer.SerializeToElement(problems);
        statusDocument["checkedBy"] = JsonSerializer.SerializeToElement("lansavio-agent " + Program.Version + " isolation status");
        output.WriteLine(JsonSerializer.Serialize(statusDocument, new JsonSerializerOptions { WriteIndented = true }));
        return enforced ? 0 : NotEnforced;
    }

    static void RequireAdministrator()
    {
        if (!FirewallHelperClient.MayChangeFirewall())
        {
            throw new UnauthorizedAccessException(
                "this isolation command must run from an elevated (administrator) prompt");
        }
    }

    static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // Index 2 skips the command and action words. Each recognised flag consumes the next
        // argument, and a repeated flag keeps its last value.
        for (var i = 2; i < args.Length; i++)
        {
            // A trailing flag with no value is rejected like an unknown word; for example,
            // isolation set --id throws "unexpected argument: --id".
            if (args[i] is not ("--id" or "--program" or "--sha256") || i + 1 >= args.Length)
            {
                throw new ArgumentException("unexpected argument: " + args[i]);
            }
            options[args[i]] = args[++i];
        }
        return options;
    }

    static string Required(Dictionary<string, string> options, string name)
    {
        if (!options.TryGetValue(name, out var value))
        {
            throw new ArgumentException(name + " is required");
        }
        return value;
    }
}

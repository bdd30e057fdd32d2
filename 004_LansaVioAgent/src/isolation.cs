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
    /// Exit code used for every not-enforced verdict and helper refusal, so scripts can tell it
    /// from 0 and from argument errors.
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
        store ??= new ApplicationIsolationStore();
        firewall ??= new WindowsApplicationIsolation(ProcessCommandRunner.Default, null, null);
        helper ??= new FirewallHelperClient(null, null);
        // With only the command word there is no action, and the empty string falls through to the
        // usage error.
        var action = args.Length > 1 ? args[1] : "";
        var options = Options(args);
        switch (action)
        {
            case "status":
                return await StatusAsync(options, output, store, firewall).ConfigureAwait(false);
            case "set":
            {
                RequireAdministrator();
                var id = Required(options, "--id");
                // The id is validated before the program is touched, so a bad id never causes a
                // file read.
                if (!ApplicationIsolationPolicy.IsId(id))
                {
                    throw new ArgumentException("--id is 1 to 48 lowercase letters, digits or dashes");
                }
                var program = Required(options, "--program");
                // The Windows folder is passed so the path rules can judge programs under it.
                var refusal = IsolatedProgramPath.Refusal(
                    program, IsolatedProgramPath.AttributesOf,
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (refusal is not null)
                {
                    throw new ArgumentException("refused: " + refusal);
                }
                // The hash is taken now, so the policy pins the bytes present at set time. A later
                // change to the file shows up when status is checked.
                var actual = IsolatedProgramPath.Sha256Of(program)
                    ?? throw new ArgumentException("the program cannot be read: " + program);
                // This comparison is ordinal, so --sha256 must use the same hex case as the
                // computed hash or the program is refused.
                if (options.TryGetValue("--sha256", out var expected)
                    && !string.Equals(expected, actual, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "refused: " + program + " has SHA-256 " + actual + ", not the expected " + expected);
                }
                // The policy is saved before applying, so a failed apply still leaves the program
                // named and the failure shows as not enforced.
                var policy = store.Load().With(new IsolatedApplication(id, program, actual));
                store.Save(policy);
                output.WriteLine(
                    "isolation: policy now names " + string.Join(", ", policy.Applications.Select(a => a.Id)));
                return await ApplyAsync(output, helper).ConfigureAwait(false);
            }
            case "remove":
            {
                RequireAdministrator();
                var id = Required(options, "--id");
                var policy = store.Load();
                if (policy.Find(id) is null)
                {
                    output.WriteLine("isolation: the policy does not name " + id);
                }
                else
                {
                    store.Save(policy.Without(id));
                    output.WriteLine("isolation: " + id + " removed from the policy");
                }
                // Apply runs even when the id was not named, so remove also re-enforces the
                // current policy.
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
        try
        {
            output.WriteLine("isolation: " + await helper.IsolateAsync(CancellationToken.None).ConfigureAwait(false));
            return 0;
        }
        catch (BlockExecutorException e)
        {
            output.WriteLine("isolation: " + e.Message);
            // The helper's refusal text goes to the user unchanged, under the isolation prefix.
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
            problems.Add(e.Message);
        }
        var shown = statuses;
        if (options.TryGetValue("--id", out var id))
        {
            shown = [.. statuses.Where(status => status.Id == id)];
            // When loading or observing already failed, the statuses are empty for that reason, so
            // "does not name" would be a misleading second message.
            if (shown.Count == 0 && problems.Count == 0)
            {
                problems.Add("the isolation policy does not name " + id);
            }
            foreach (var selected in shown)
            {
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
        // Problems come only from the shown statuses, so an unenforced program outside the --id
        // selection does not fail a selected check.
        problems.AddRange(shown.Where(status => !status.Enforced)
            .SelectMany(status => status.Problems.Select(p => status.Id + ": " + p)));
        var enforced = problems.Count == 0;
        // This reparses the shared status document so that "enforced" and "problems" can be
        // overwritten. The stored form judges only the statuses. Here, load errors, an unknown id
        // and --program/--sha256 mismatches also make the answer not enforced.
        var json = JsonSerializer.Deserialize<System.Collections.Generic.SortedDictionary<string, JsonElement>>(
            ApplicationIsolationStore.StatusJson(shown, enforced ? "enforced" : "NOT enforced", DateTimeOffset.UtcNow));
        json!["enforced"] = JsonSerializer.SerializeToElement(enforced);
        json["problems"] = JsonSerializer.SerializeToElement(problems);
        json["checkedBy"] = JsonSerializer.SerializeToElement("lansavio-agent " + Program.Version + " isolation status");
        output.WriteLine(JsonSerializer.Serialize(json, new JsonSerializerOptions { WriteIndented = true }));
        return enforced ? 0 : NotEnforced;
    }

    static void RequireAdministrator()
    {
        // Only set, remove and apply need this. Status stays open to any account.
        if (!FirewallHelperClient.MayChangeFirewall())
        {
            throw new UnauthorizedAccessException(
                "this isolation command must run from an elevated (administrator) prompt");
        }
    }

    static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // Options start after the command word and the action. Each must be one of the three names
        // and have a value. A repeated name keeps its last value.
        for (var i = 2; i < args.Length; i++)
        {
            if (args[i] is not ("--id" or "--program" or "--sha256") || i + 1 >= args.Length)
            {
                // A known option with no value left after it is reported the same way as an
                // unknown argument.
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

/// <summary>
/// Where the isolation list lives: the machine folder holds
/// <see cref="PolicyFileName"/>, the programs to isolate, and
/// <see cref="StatusFileName"/>, the last verdict. The policy is only trusted
/// while the folder and the file are owned and changeable by SYSTEM or the
/// Administrators alone.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ApplicationIsolationStore
{
    public const string PolicyFileName = "policy.json";
    public const string StatusFileName = "status.json";

    static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);
    static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);
    /// <summary>NT SERVICE\TrustedInstaller, trusted beside SYSTEM and the
    /// Administrators.</summary>
    static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
    /// <summary>
    /// CreateFiles has the same bit as WriteData and AppendData the same as AddSubdirectory, so
    /// plain write access to a file is caught too.
    /// </summary>
    const FileSystemRights ChangeRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    readonly Func<ApplicationIsolationStore, string?> trust;
    readonly bool protect;
    public ApplicationIsolationStore(
        string? directory = null,
        Func<ApplicationIsolationStore, string?>? trust = null,
        bool protect = true)
    {
        this.protect = protect;
        // The default folder lies under the common application data folder, shared by all
        // accounts.
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LansaVio", "isolation");
        this.trust = trust ?? AclRefusal;
    }

    public string Directory { get; }
    public string PolicyPath => Path.Combine(Directory, PolicyFileName);
    public string StatusPath => Path.Combine(Directory, StatusFileName);

    /// <summary>The policy, validated (see <see cref="ApplicationIsolationPolicy.Parse"/>);
    /// <see cref="ApplicationIsolationPolicy.Empty"/> while none exists.</summary>
    public ApplicationIsolationPolicy Load()
    {
        // With no policy file the result is the empty policy, and the ACL check is skipped because
        // there is nothing to trust.
        if (!File.Exists(PolicyPath))
        {
            return ApplicationIsolationPolicy.Empty;
        }
        // Trust is checked before any byte is read, so a file others could change is never parsed.
        var refusal = trust(this);
        if (refusal is not null)
        {
            throw new BlockExecutorException(refusal + ", so it is not trusted");
        }
        try
        {
            return ApplicationIsolationPolicy.Parse(File.ReadAllBytes(PolicyPath));
        }
        catch (FormatException e)
        {
            // Parse errors are turned into BlockExecutorException so every caller handles one
            // exception type for a refused policy.
            throw new BlockExecutorException("the isolation policy is refused: " + e.Message);
        }
    }

    /// <summary>The folder and the policy file must be owned by
    /// Administrators or LocalSystem, and no one else may be allowed a right
    /// that changes them.</summary>
    public static string? AclRefusal(ApplicationIsolationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return Refusal(new DirectoryInfo(store.Directory).GetAccessControl(), "the isolation folder")
            ?? Refusal(new FileInfo(store.PolicyPath).GetAccessControl(), "the isolation policy");
    }

    /// <summary>The refusal for one location's owner and rules, or
    /// null. <see cref="Protected"/> sets the same location right.</summary>
    public static string? Refusal(FileSystemSecurity security, string what)
    {
        ArgumentNullException.ThrowIfNull(security);
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // A missing owner is refused as well. TrustedInstaller may hold rights but is not accepted
        // as owner.
        if (owner is null || (owner != LocalSystem && owner != Administrators))
        {
            return what + " is owned by " + (owner?.Value ?? "nobody") + ", not SYSTEM or the Administrators";
        }
        // Inherited rules are included, so a grant that comes down from a parent folder refuses
        // the location just as an explicit one would.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Only Allow rules carrying at least one change right count. Deny rules and read-only
            // grants, such as the ReadAndExecute given to Users, never cause a refusal.
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & ChangeRights) != 0
                && rule.IdentityReference is SecurityIdentifier trustee
                && trustee != LocalSystem
                && trustee != Administrators
                && trustee != TrustedInstaller)
            {
                return what + " can be changed by " + trustee.Value;
            }
        }
        return null;
    }

    /// <summary>Stop inheritance, replace the explicit rules with the fixed
    /// set and set Administrators as owner: full control for SYSTEM and
    /// Administrators, ReadAndExecute for Users, nothing else.</summary>
    public static T Protected<T>(T security, bool directory) where T : FileSystemSecurity
    {
        ArgumentNullException.ThrowIfNull(security);
        // The second argument false drops the inherited rules instead of copying them as explicit
        // ones. Only the fixed set added below remains.
        security.SetAccessRuleProtection(true, false);
        // Only explicit rules are listed here, because the inherited ones were discarded just
        // above.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
        {
            security.RemoveAccessRuleAll(rule);
        }
        var inheritance = directory
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        security.SetOwner(Administrators);
        security.AddAccessRule(new(LocalSystem, FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new(Administrators, FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new(Users, FileSystemRights.ReadAndExecute, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>Write the policy, protecting the folder first.</summary>
    public void Save(ApplicationIsolationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        EnsureDirectory();
        WriteProtected(PolicyPath, policy.ToJson());
    }

    /// <summary>Write the per-application statuses to the status file.</summary>
    public void WriteStatus(IReadOnlyList<IsolatedApplicationStatus> statuses, string detail, DateTimeOffset at)
    {
        EnsureDirectory();
        WriteProtected(StatusPath, StatusJson(statuses, detail, at));
    }

    /// <summary>
    /// "enforced" here is All over the statuses, so an empty list counts as enforced.
    /// </summary>
    public static byte[] StatusJson(IReadOnlyList<IsolatedApplicationStatus> statuses, string detail, DateTimeOffset at)
        => JsonSerializer.SerializeToUtf8Bytes(
            new System.Collections.Generic.SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["schema"] = "lansavio.isolation-status.v1",
                ["checkedAt"] = at.ToUniversalTime().ToString("O"),
                ["enforced"] = statuses.All(status => status.Enforced),
                ["detail"] = detail,
                ["applications"] = statuses.Select(status => new System.Collections.Generic.SortedDictionary<string, object?>(
                    StringComparer.Ordinal)
                {
                    ["id"] = status.Id,
                    ["program"] = status.Program,
                    ["pinnedSha256"] = status.PinnedSha256,
                    ["actualSha256"] = status.ActualSha256,
                    ["enforced"] = status.Enforced,
                    ["problems"] = status.Problems,
                }).ToArray(),
            },
            new JsonSerializerOptions { WriteIndented = true });

    void EnsureDirectory()
    {
        // With protect off, no ACL is set on the folder or the files. Plain create and write are
        // used.
        if (!protect)
        {
            System.IO.Directory.CreateDirectory(Directory);
            return;
        }
        var folder = new DirectoryInfo(Directory);
        if (!folder.Exists)
        {
            // A new folder is created with the fixed descriptor, never unprotected first.
            var security = Protected(new DirectorySecurity(), true);
            security.CreateDirectory(Directory);
            return;
        }
        // An existing folder has its rules reset on every save, so rules added since the last save
        // are removed.
        folder.SetAccessControl(Protected(folder.GetAccessControl(), true));
    }

    /// <summary>Create-and-replace: a new temporary file takes its
    /// security descriptor, then a move replaces the target — so there is
    /// no moment where the file exists unprotected.</summary>
    void WriteProtected(string path, byte[] bytes)
    {
        if (!protect)
        {
            File.WriteAllBytes(path, bytes);
            return;
        }
        // The random suffix keeps two concurrent writers from sharing one temporary file. The file
        // sits beside the target, so the move stays in one folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var security = Protected(new FileSecurity(), false);
            // CreateNew fails if the name already exists, so a file planted under the same random
            // name is never opened and written. The descriptor is applied at creation, not
            // afterwards.
            using (var stream = new FileInfo(temporary).Create(
                FileMode.CreateNew,
                FileSystemRights.ReadData | FileSystemRights.WriteData
                    | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.WriteAttributes,
                FileShare.None, 4096, FileOptions.WriteThrough, security))
            {
                stream.Write(bytes);
            }
            // The move keeps the temporary file's protected descriptor, so the policy path only
            // ever holds a file whose rules were fixed when it was created.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // File.Delete does not throw when the file is missing, so after a successful move this
            // does nothing. After a failed write or move it removes the leftover temporary file.
            File.Delete(temporary);
        }
    }
}

/// <summary>The running service's isolation layer: it applies and checks
/// the machine policy through the firewall and records the verdict.</summary>
[SupportedOSPlatform("windows")]
public sealed class ApplicationIsolationService
{
    readonly ApplicationIsolationStore store;
    readonly WindowsApplicationIsolation firewall;
    readonly AgentLog log;
    readonly Func<string, string?> sha256Of;

    public ApplicationIsolationService(
        ApplicationIsolationStore store,
        WindowsApplicationIsolation firewall,
        AgentLog log,
        Func<string, string?>? sha256Of = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.sha256Of = sha256Of ?? IsolatedProgramPath.Sha256Of;
    }

    /// <summary>Enforce the policy and return the verified check.</summary>
    public async Task<FirewallHelperReply> ApplyAsync(CancellationToken token)
    {
        ApplicationIsolationPolicy policy;
        try
        {
            policy = store.Load();
        }
        catch (BlockExecutorException e)
        {
            // Loading failures are logged and returned as a false reply, so the firewall is never
            // changed from an untrusted policy.
            log.Write("isolation not applied: " + e.Message);
            return new FirewallHelperReply(false, "isolation not applied: " + e.Message);
        }
        try
        {
            var summary = await firewall.ApplyAsync(policy, token).ConfigureAwait(false);
            log.Write("isolation applied: " + summary);
            // After applying, the firewall is observed again, so the reply reflects what is
            // actually in place, not what the apply reported.
            return await StatusAsync(policy, summary, token).ConfigureAwait(false);
        }
        catch (BlockExecutorException e)
        {
            log.Write("isolation could not be applied: " + e.Message);
            return new FirewallHelperReply(false, "isolation could not be applied: " + e.Message);
        }
    }

    /// <summary>Check the policy against the firewall, also persisting the
    /// verdict to the status file.</summary>
    public async Task<FirewallHelperReply> StatusAsync(CancellationToken token)
    {
        try
        {
            // A policy refused on load becomes a false reply instead of an exception.
            return await StatusAsync(store.Load(), null, token).ConfigureAwait(false);
        }
        catch (BlockExecutorException e)
        {
            return new FirewallHelperReply(false, e.Message);
        }
    }

    async Task<FirewallHelperReply> StatusAsync(
        ApplicationIsolationPolicy policy, string? detail, CancellationToken token)
    {
        var observation = await firewall.ObserveAsync(token).ConfigureAwait(false);
        var statuses = WindowsApplicationIsolation.Evaluate(policy, observation, sha256Of);
        try
        {
            // The status file is written before the reply is built, so it reflects this check.
            store.WriteStatus(statuses, detail ?? "checked", DateTimeOffset.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.Write("the isolation status file could not be written: " + e.GetType().Name);
        }
        // With no statuses the summary says so, and All below yields true, so an empty policy is
        // reported as enforced.
        var summary = statuses.Count == 0
            ? "no program is isolated"
            : string.Join("; ", statuses.Select(status => status.Id
                + (status.Enforced ? " enforced" : " NOT enforced: " + string.Join(", ", status.Problems))));
        if (statuses.Any(status => !status.Enforced))
        {
            log.Write("isolation check failed: " + summary);
        }
        return new FirewallHelperReply(statuses.All(status => status.Enforced), summary);
    }
}

using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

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

    readonly Func<ApplicationIsolationStore, string?> refusalOf;
    readonly bool protect;
    public ApplicationIsolationStore(
        string? directory = null,
        Func<ApplicationIsolationStore, string?>? refusalOf = null,
        bool protect = true)
    {
        this.protect = protect;
        // The default folder lies under the common application data folder, shared by all
        // accounts.
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LansaVio", "isolation");
        this.refusalOf = refusalOf ?? AclRefusal;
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
        var refusal = refusalOf(this);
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

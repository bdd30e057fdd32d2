/*
 * Creates files that only their creator, the local system account and the administrators can open,
 * and reports which broad groups can reach an existing file or directory. Each public method
 * branches on the platform: Windows works through access-control lists of security identifiers,
 * other systems through Unix permission bits. CreateNew fails if the path already exists, so an
 * existing file is not reused with whatever permissions it already has.
 */
namespace LansaVio.Core.Support;

using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>Files whose contents are secret in their own right. Written for the account that creates them, the system account and the machine administrators.</summary>
public static class PrivateFile
{
    /// <summary>Windows gets an explicit, protected access list rather than an inherited one; elsewhere the file is created readable and writable by its owner only.</summary>
    public static FileStream CreateNew(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (OperatingSystem.IsWindows())
        {
            return CreateOnWindows(path);
        }

        // Mode 0600 is applied as the file is created, not afterwards, and the stream requests no
        // sharing while it is open.
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
    }

    /// <summary>Names the broad groups that have access to the file.</summary>
    public static IReadOnlyList<string> BroadReaders(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var result = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            BroadReadersOnWindows(path, result);
            return result;
        }

        var mode = File.GetUnixFileMode(path);
        // Execute bits are not counted; a file with mode 0640, for example, reports "group" only.
        if ((mode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite)) != 0)
        {
            result.Add("group");
        }

        if ((mode & (UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) != 0)
        {
            result.Add("others");
        }

        return result;
    }

    [SupportedOSPlatform("windows")]
    private static FileStream CreateOnWindows(string path)
    {
        var security = new FileSecurity();
        // Protects the list from inheritance and drops the inherited rules, so only the three
        // rules added below apply.
        security.SetAccessRuleProtection(true, false);
        using var current = WindowsIdentity.GetCurrent();
        // current.User is the account running the process; each trustee gets full control on the
        // file itself.
        SecurityIdentifier[] trustees =
        [
            current.User!,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        ];
        foreach (var sid in trustees)
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        }

        // The returned handle can read, write, append, read and write attributes and read
        // permissions, but cannot change permissions; the access list is attached as the file is
        // created.
        return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, FileShare.None, 4096, FileOptions.None, security);
    }

    [SupportedOSPlatform("windows")]
    private static void BroadReadersOnWindows(string path, List<string> result)
    {
        // A directory path works too, reading the directory's list instead of a file's.
        FileSystemSecurity access = Directory.Exists(path) ? new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
        // Both explicit and inherited rules are included, with identities given as security
        // identifiers so the well-known checks below can match them.
        foreach (FileSystemAccessRule rule in access.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Passes over deny rules, rules that grant neither reading nor writing data, and
            // inherit-only rules, which apply to children rather than to this object.
            if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & (FileSystemRights.ReadData | FileSystemRights.WriteData)) == 0 || (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
            {
                continue;
            }

            // Domain Users has no fixed identifier; it is matched as a domain identifier, prefix
            // S-1-5-21-, ending in relative id 513.
            var sid = (SecurityIdentifier)rule.IdentityReference;
            // Only the well-known broad groups are named.
            string? name = sid.IsWellKnown(WellKnownSidType.WorldSid) ? "Everyone"
                : sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid) ? "Users"
                : sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid) ? "Authenticated Users"
                : sid.IsWellKnown(WellKnownSidType.InteractiveSid) ? "Interactive"
                : sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid) ? "Guests"
                : sid.IsWellKnown(WellKnownSidType.AnonymousSid) ? "Anonymous"
                : sid.Value.StartsWith("S-1-5-21-", StringComparison.Ordinal) && sid.Value.EndsWith("-513", StringComparison.Ordinal) ? "Domain Users"
                : null;
            // A group granted by several rules is named once.
            if (name is not null && !result.Contains(name))
            {
                result.Add(name);
            }
        }
    }
}

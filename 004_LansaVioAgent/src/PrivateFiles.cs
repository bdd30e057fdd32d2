using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LansaVio.Agent;

/// <summary>
/// How files under the agent's state/log root are made and replaced: created already confined to the
/// accounts that may see them, and replaced only whole.
/// </summary>
public static class PrivateFiles
{
    /// <summary>The virtual service account the service runs under on Windows.</summary>
    public const string ServiceAccount = "NT SERVICE\\LansaVio";

    // Well-known accounts by SID, never by name: their names are localized.
    private const string LocalSystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>Replace <paramref name="path"/> with <paramref name="content"/>, whole or not at all. The
    /// content is written to a temporary file in the same directory, created with its restricted access
    /// already in force (the <see cref="WrittenFileSecurity"/> ACL on Windows, owner read/write elsewhere),
    /// flushed to disk, and then moved over the target. A replacement across volumes is no replacement at
    /// all, hence the same directory.</summary>
    public static void WriteAtomic(
        string path,
        ReadOnlySpan<byte> content)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // The temporary name is fixed, so a leftover from an interrupted write is removed first;
        // otherwise CreateNew would throw.
        var temporary = path + ".tmp";
        if (File.Exists(temporary))
        {
            File.Delete(temporary);
        }

        if (OperatingSystem.IsWindows())
        {
            // The handle asks for the rights it needs explicitly; the file is created with its ACL in
            // place, so it never exists with looser access.
            using (var stream = new FileInfo(temporary).Create(
                FileMode.CreateNew, FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadAttributes |
                FileSystemRights.ReadPermissions | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.ListDirectory, FileShare.None, 4096, FileOptions.WriteThrough,
                WrittenFileSecurity()))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
        }
        else
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            };
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
        }

        // The temporary file sits in the same directory as the target, so the move is a rename on
        // one volume and the target is replaced whole.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Create a directory. On Windows it is created plainly; elsewhere a directory that does not
    /// yet exist is created owner-only, and an existing one is left as it stands.</summary>
    public static void CreateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
        }
        else if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>The ACL for an installed file: owned by Administrators, Administrators and LocalSystem with full
    /// control, and the given service account with <paramref name="serviceRights"/>.
    /// Protected, so nothing is inherited.</summary>
    [SupportedOSPlatform("windows")]
    public static FileSecurity InstalledFileSecurity(SecurityIdentifier service, FileSystemRights serviceRights)
    {
        ArgumentNullException.ThrowIfNull(service);

        var security = new FileSecurity();
        var administrators = new SecurityIdentifier(AdministratorsSid);
        var localSystem = new SecurityIdentifier(LocalSystemSid);
        security.SetOwner(administrators);
        // Protection without preserving inheritance means only the rules added here apply; nothing
        // comes from the parent directory.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(service, serviceRights, AccessControlType.Allow));
        return security;
    }

    /// <summary>The SID of <see cref="ServiceAccount"/>, or null when the account cannot be resolved on this
    /// machine.</summary>
    [SupportedOSPlatform("windows")]
    public static SecurityIdentifier? ServiceSid()
    {
        try
        {
            // The virtual account exists only once the service is installed, and until then the
            // lookup throws IdentityNotMappedException.
            return (SecurityIdentifier)new NTAccount(ServiceAccount).Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    /// <summary>The ACL put on a file written in this tree: LocalSystem and Administrators with full control,
    /// the service account with Modify when it resolves, and the current user with full control unless that is
    /// LocalSystem. Protected, so nothing is inherited from the directory.</summary>
    [SupportedOSPlatform("windows")]
    private static FileSecurity WrittenFileSecurity()
    {
        var security = new FileSecurity();
        var administrators = new SecurityIdentifier(AdministratorsSid);
        var localSystem = new SecurityIdentifier(LocalSystemSid);

        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));

        // The service account by SID, when it exists on this machine.
        var service = ServiceSid();
        // When the service account does not resolve, the rule for it is left out and the file is
        // written without one.
        if (service is not null)
        {
            security.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Modify, AccessControlType.Allow));
        }

        // The account doing the writing, unless it is LocalSystem, which already has its rule.
        using (var current = WindowsIdentity.GetCurrent())
        {
            var sid = current.User;
            // Skipping LocalSystem avoids a duplicate rule, since it already has full control
            // above.
            if (sid is not null && !sid.Equals(localSystem))
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
            }

            return security;
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using LansaVio.Core.Deception;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Windows audit on decoy files and decoy shares.
///
/// Object access auditing reports access to an audited file under event
/// 4663 in the Security log. The service account is granted modify rights
/// on the decoy folder, every account gets an object-access audit rule,
/// and every access is then reported along with the process that made it.
/// Share access follows as event 5140 in the same Security log.
/// </summary>
public static class WindowsDecoys
{
    /// <summary>
    /// File System is the audit subcategory that carries 4663.
    /// </summary>
    public const string FileSystemSubcategory = "{0CCE921D-69AE-11D9-BED3-505054503030}";

    /// <summary>
    /// The Security event for an access to an audited object.
    /// </summary>
    public const int AccessEventId = 4663;

    /// <summary>
    /// The most events taken from the log in one pass.
    /// </summary>
    public const int MaxPerRead = 2000;

    /// <summary>
    /// Bits of the 4663 AccessMask that count as a write: 2 and 4 are WriteData and AppendData,
    /// 65536 is Delete. A mask of 0x10002 has bit 2 set, so it is a write.
    /// </summary>
    private const uint WriteData = 2;
    private const uint AppendData = 4;
    private const uint Delete = 65536;

    /// <summary>
    /// Shares is the audit subcategory that carries 5140.
    /// </summary>
    public const string FileShareSubcategory = "{0CCE9224-69AE-11D9-BED3-505054503030}";

    /// <summary>
    /// The Security event for an access to a file share.
    /// </summary>
    public const int ShareEventId = 5140;

    /// <summary>
    /// Every share access after the cursor, oldest first.
    /// </summary>
    /// <remarks>
    /// An access to another share keeps only its record number and time,
    /// with no source address and a user of "\0", so that the cursor can
    /// still move past it.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<(long RecordId, DateTimeOffset AtUtc, string SourceAddress, string User)> ReadShareAfter(
        long cursor, string share)
    {
        // The cursor is formatted with the invariant culture so the XPath number never picks up
        // culture-specific digits or separators.
        var query =
            $"*[System[(EventID={ShareEventId}) and EventRecordID > {cursor.ToString(CultureInfo.InvariantCulture)}]]";
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query));

        var access = new List<(long RecordId, DateTimeOffset AtUtc, string SourceAddress, string User)>();
        // The increment sits in the condition, so at most MaxPerRead records are read. Records
        // skipped or kept for other shares still count toward the limit.
        for (var taken = 0; taken++ < MaxPerRead; )
        {
            using var eventRecord = reader.ReadEvent();
            if (eventRecord is null)
            {
                break;
            }
            // A record with no number or time cannot move the cursor or be placed in order, so it
            // is dropped.
            if (eventRecord.RecordId is not { } recordId || eventRecord.TimeCreated is not { } time)
            {
                continue;
            }

            var fields = SysmonEvents.Fields(eventRecord.ToXml());
            // When the access is to another share, a placeholder with the user "\0" is still added
            // so the caller can advance its cursor past the record.
            access.Add(ShareAccess(recordId, new DateTimeOffset(time.ToUniversalTime(), TimeSpan.Zero), fields, share)
                       ?? (recordId, new DateTimeOffset(time.ToUniversalTime(), TimeSpan.Zero), null, "\0"));
        }

        // The returned list is ordered by record number even if the reader hands records back out
        // of order. The caller's cursor relies on this.
        access.Sort(static (left, right) => left.RecordId.CompareTo(right.RecordId));
        return access;
    }

    /// <summary>
    /// One share access, or <see langword="null"/> for another share.
    /// </summary>
    public static (long RecordId, DateTimeOffset AtUtc, string SourceAddress, string User)? ShareAccess(
        long recordId, DateTimeOffset at, IReadOnlyDictionary<string, string> fields, string share)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var shareName = fields.GetValueOrDefault("ShareName") ?? "";
        // Matches either the bare share name or a path that ends in "\share", ignoring case. For
        // example, "\\*\Decoy" matches the share "decoy".
        if (!shareName.EndsWith("\\" + share, StringComparison.OrdinalIgnoreCase)
            && !shareName.Equals(share, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var address = fields.GetValueOrDefault("IpAddress");
        // The source stays null unless IpAddress parses as an address. A "-" or empty field gives
        // null.
        var source = System.Net.IPAddress.TryParse(address, out var ip) ? ip.ToString() : null;

        var user = fields.GetValueOrDefault("SubjectUserName") ?? "";
        var domain = fields.GetValueOrDefault("SubjectDomainName") ?? "";
        var who = user.Length == 0 || user == "-"
            ? ""
            : (domain.Length == 0 || domain == "-") ? user : $"{domain}\\{user}";

        return (recordId, at, source, who);
    }

    /// <summary>
    /// The auditpol that ships with Windows.
    /// </summary>
    public static string AuditPol =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System) is { Length: > 0 } dir
                         ? dir
                         : @"C:\Windows\System32", "auditpol.exe");

    /// <summary>
    /// The rights audited on the folder and its files.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static FileSystemRights AuditedRights =>
        FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData
        | FileSystemRights.Delete;

    /// <summary>
    /// Grant the service write access and audit everyone's access.
    ///
    /// The service is granted modify rights on the folder and everything
    /// below it. The audit rule is also added to every decoy already
    /// present so that access to it raises 4663.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void PrepareFolder(string directory, SecurityIdentifier service)
    {
        ArgumentNullException.ThrowIfNull(service);

        // Creates the folder when it is absent and leaves an existing one untouched. This lets the
        // folder be prepared more than once.
        var directoryInfo = Directory.CreateDirectory(directory);

        var security = directoryInfo.GetAccessControl(AccessControlSections.Audit | AccessControlSections.Access);
        security.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Modify,
                                                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                        PropagationFlags.None, AccessControlType.Allow));
        // The audit rule for Everyone is inherit-only and object-inherit. It reaches files created
        // later but not the folder itself, so listing the folder through the folder's own audit
        // entry raises no event.
        security.AddAuditRule(new FileSystemAuditRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                      AuditedRights, InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.InheritOnly, AuditFlags.Success));
        directoryInfo.SetAccessControl(security);

        // Only files directly in the folder get an explicit rule. Subfolders and their contents
        // rely on inheritance alone.
        foreach (var existing in directoryInfo.EnumerateFiles())
        {
            var file = existing.GetAccessControl(AccessControlSections.Audit);
            file.AddAuditRule(new FileSystemAuditRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                      AuditedRights, AuditFlags.Success));
            existing.SetAccessControl(file);
        }
    }

    /// <summary>
    /// Whether a named account exists on this host.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool AccountExists(string name)
    {
        try
        {
            // Translate throws IdentityNotMappedException when no such account exists.
            new NTAccount(name).Translate(typeof(SecurityIdentifier));
            return true;
        }
        catch (IdentityNotMappedException)
        {
            return false;
        }
        catch (SystemException)
        {
            return true;
        }
    }

    /// <summary>
    /// The number of the newest event in the log, or -1 for an empty one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static long LatestRecordId() => WindowsEventSource.LatestRecordId("Security");

    /// <summary>
    /// Every decoy file access after the cursor, oldest first.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<(long RecordId, DecoyFileAccess Access)> ReadAfter(long cursor)
    {
        var query =
            $"*[System[(EventID={AccessEventId}) and EventRecordID > {cursor.ToString(CultureInfo.InvariantCulture)}]]";
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query));

        var accesses = new List<(long RecordId, DecoyFileAccess Access)>();
        // Skipped records do not count toward MaxPerRead here, unlike ReadShareAfter. The limit
        // applies only to accesses actually kept.
        while (accesses.Count < MaxPerRead)
        {
            using var eventRecord = reader.ReadEvent();
            if (eventRecord is null)
            {
                break;
            }
            if (eventRecord.RecordId is not { } recordId || eventRecord.TimeCreated is not { } time)
            {
                continue;
            }

            accesses.Add((recordId,
                          FromFields(new DateTimeOffset(time.ToUniversalTime(), TimeSpan.Zero), SysmonEvents.Fields(eventRecord.ToXml()))));
        }

        // Sorted by record number so the caller can take the last entry as its new cursor.
        accesses.Sort(static (left, right) => left.RecordId.CompareTo(right.RecordId));
        return accesses;
    }

    /// <summary>
    /// Turn the named fields of a 4663 event into a decoy file access.
    /// </summary>
    public static DecoyFileAccess FromFields(DateTimeOffset at, IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // AccessMask and ProcessId come as hex text such as "0x10002". Unparsable or missing text
        // becomes 0. A zero mask reads as "not a write", and a zero ProcessId is reported as
        // process 0.
        var mask = Hex(fields.GetValueOrDefault("AccessMask"));
        var user = fields.GetValueOrDefault("SubjectUserName") ?? "";
        var domain = fields.GetValueOrDefault("SubjectDomainName") ?? "";
        var process = fields.GetValueOrDefault("ProcessName") ?? "";
        return new DecoyFileAccess(
            at,
            fields.GetValueOrDefault("ObjectName") ?? "",
            process == "-" ? "" : process,
            user.Length == 0 || user == "-" ? "" : domain.Length == 0 || domain == "-" ? user : $"{domain}\\{user}",
            (long)Hex(fields.GetValueOrDefault("ProcessId")),
            (mask & (WriteData | AppendData | Delete)) != 0);
    }

    /// <summary>
    /// Parses hex with or without a leading "0x". Empty, null or invalid input gives 0 and never
    /// throws.
    /// </summary>
    private static ulong Hex(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            value = value[2..];
        }

        return ulong.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                              out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// The arguments that enable file access auditing.
    /// </summary>
    public static IReadOnlyList<string> EnableAuditArguments { get; } =
        ["/set", $"/subcategory:{FileSystemSubcategory}", "/success:enable"];

    /// <summary>
    /// The arguments that enable share access auditing.
    /// </summary>
    public static IReadOnlyList<string> EnableShareAuditArguments { get; } =
        ["/set", $"/subcategory:{FileShareSubcategory}", "/success:enable"];
}

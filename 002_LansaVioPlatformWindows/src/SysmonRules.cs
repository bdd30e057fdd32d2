using System.Collections.Generic;
using System.Text.RegularExpressions;
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Windows;

/// <summary>
/// A single conclusion drawn from one Sysmon event, before it is a detection.
/// </summary>
/// <param name="Rule">Stable identifier of the rule, recorded as evidence and used for deduplication.</param>
/// <param name="Category">The detection category the rule talks in.</param>
/// <param name="Severity">How serious the conclusion is.</param>
/// <param name="Summary">Plain-language finding: what a reader with no security background needs to understand.</param>
/// <param name="Indicator">The address or domain involved, absent for host-side findings.</param>
/// <param name="DedupeKey">What must be true for two events to be the same finding.</param>
public sealed record SysmonFinding(string Rule, string Category, Severity Severity, string Summary,
    string? Indicator, string DedupeKey);

/// <summary>
/// Turns one Sysmon event into the finding it is, if any. Kept apart from the log reader so every rule can be tested with plain data, no
/// Windows session and no Sysmon install on the host.
/// </summary>
/// <remarks>
/// Most Sysmon events are ordinary: every program start, every file, every connection. A rule fires only on what distinguishes malware, and
/// every rule is one of: a network connection to an address a threat feed lists, a name lookup for one, a program started by an unrelated
/// parent, PowerShell carrying an encoded command, a tool abused to fetch code, a driver loaded without a signature, a remote thread into
/// another process, a read of the credential store, a persistence write from an unusual path, or an in-memory image replacement.
/// <para>
/// Sources are trusted by their location under the operating system's own folders; the one exception beyond that, Office's Click-to-Run
/// service reading the login process, also requires a valid Microsoft signature.
/// </para>
/// </remarks>
public static class SysmonRules
{
    /// <summary>
    /// The operational channel name, carried as evidence on every detection.
    /// </summary>
    public const string Channel = "Microsoft-Windows-Sysmon/Operational";

    /// <summary>
    /// Every Sysmon event identifier the rules evaluate.
    /// </summary>
    public static IReadOnlyList<int> WatchedEventIds { get; } = [1, 3, 6, 8, 10, 12, 13, 14, 19, 20, 21, 22, 25];

    // The only access rights the known login-process reader may hold: terminate, query information, limited query, read memory and synchronize.
    private const uint KnownReaderAccess = 0x101411;

    /// <summary>
    /// Matched against the parent's bare file name from Name(), so any path holding one of these
    /// names counts.
    /// </summary>
    private static readonly HashSet<string> OfficeApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "onenote.exe", "msaccess.exe", "mspub.exe", "visio.exe"
    };

    private static readonly HashSet<string> ShellsAndScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe",
        "certutil.exe", "bitsadmin.exe", "msbuild.exe", "installutil.exe", "wmic.exe", "schtasks.exe"
    };

    /// <summary>Paths the Sysmon rules trust by location: the operating system images.</summary>
    private static readonly string[] TrustedImagePrefixes =
    [
        @"c:\windows\system32\", @"c:\windows\syswow64\", @"c:\programdata\microsoft\windows defender\platform\",
        @"c:\program files\windows defender\", @"c:\program files\windows defender advanced threat protection\"
    ];

    /// <summary>
    /// Compared against the raw SourceImage path, not the bare name, so a copy of the program
    /// elsewhere does not match.
    /// </summary>
    private static readonly HashSet<string> KnownLoginProcessReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        @"c:\program files\common files\microsoft shared\clicktorun\officeclicktorun.exe"
    };

    // The system libraries a known reader's call trace may pass through besides its own image.
    private static readonly HashSet<string> SystemTraceModules = new(StringComparer.OrdinalIgnoreCase)
    {
        @"c:\windows\system32\ntdll.dll", @"c:\windows\system32\kernelbase.dll", @"c:\windows\system32\kernel32.dll"
    };

    /// <summary>Locations that only installed software and Windows write to; persistence from anywhere else is suspicious.</summary>
    private static readonly string[] InstalledProgramPrefixes =
    [
        @"c:\program files\", @"c:\program files (x86)\", @"c:\windows\"
    ];

    // -enc, -EncodedCommand and their common abbreviations, as the first letters PowerShell itself recognizes.
    private static readonly Regex EncodedPowerShell = new(
        @"(?:^|\s)[-/–—―](?:e|ec|en|enc|enco|encod|encode|encoded|encodedc|encodedco|encodedcom|encodedcomm|encodedcomma|encodedcomman|encodedcommand)(?:\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Any of these inside a downloader's command line means it is being used to fetch code, not to do its proper job.
    private static readonly Regex RemoteCode = new(@"(?:https?://|javascript:|vbscript:|\\\\[a-z0-9.-]+\\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // rundll32 is not one downloader among many: `mshtml,RunHTMLApplication` runs script fetched from an address, and
    // `url.dll,FileProtocolHandler` on a link is how a remote script gets opened. Legitimate uses pass a local .cpl/.dll target, never a
    // script scheme or share, so a hit here is nearly always a loader.
    private static readonly Regex ScriptOrShare = new(@"(?:javascript:|vbscript:|\\\\[a-z0-9.-]+\\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // `url.dll,FileProtocolHandler <address>` and its OpenURL siblings are the OS handing an opened link to its handler, not a loader; only
    // these entry points are exempt, and ScriptOrShare above still rules out script schemes and shares.
    private static readonly Regex BrowserHandoff = new(
        @"(?:url|ieframe|shdocvw)\.dll\s*,\s*(?:FileProtocolHandler|OpenURL)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the finding an event produces, or null when it is not one of the patterns above.
    /// </summary>
    /// <param name="isMicrosoftSigned">True when the file at that path carries a valid Microsoft signature; without it no source is trusted on its signature.</param>
    /// <param name="flagged">Flag-grade addresses, reported only as a flag-tier finding that is recorded but not blocked.</param>
    public static SysmonFinding? Evaluate(int eventId, IReadOnlyDictionary<string, string> fields,
        ThreatIndicators indicators, Func<string, bool>? isMicrosoftSigned = null, ThreatIndicators? flagged = null)
    {
        // Both arguments are checked before the switch, so even an unwatched event id with null
        // fields throws.
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(indicators);
        // Event ids not listed return null, so adding an id to WatchedEventIds without a case here
        // yields nothing.
        return eventId switch
        {
            1 => ProcessCreate(fields),
            3 => NetworkConnect(fields, indicators, flagged),
            6 => DriverLoad(fields),
            8 => RemoteThread(fields),
            10 => LoginProcessAccess(fields, isMicrosoftSigned),
            12 or 13 or 14 => AutorunChange(fields),
            19 or 20 or 21 => Finding("wmi_persistence", "host.persistence_change", Severity.High,
                "Sysmon: a WMI event subscription was created or changed; this is a stealthy way to make malware start again.", null, "wmi"),
            22 => DnsQuery(fields, indicators),
            25 => Tampering(fields),
            _ => null
        };
    }

    /// <summary>
    /// A program was started from an unusual path: an Office document launching a shell, a downloader fetching code, or PowerShell handed an
    /// encoded command.
    /// </summary>
    private static SysmonFinding? ProcessCreate(IReadOnlyDictionary<string, string> fields)
    {
        // Bare, sanitized file names: a renamed binary escapes these rules, and a missing field
        // reads as "an unknown program".
        string image = Name(fields, "Image");
        string parent = Name(fields, "ParentImage");
        string command = Field(fields, "CommandLine");
        // The Office-parent check runs first, so an Office app starting mshta with a URL reports
        // as office_child_shell, not lolbin_remote_code.
        if (OfficeApps.Contains(parent) && ShellsAndScriptHosts.Contains(image))
        {
            return Finding("office_child_shell", "host.suspicious_process", Severity.High,
                $"Sysmon: {parent} started {image}; an Office document launching a shell or script host is a common malware step.", null, parent + ">" + image);
        }

        // True when a downloader's command line carries a fetch target; the
        // lower-cased image selects the tool.
        bool fetchesRemoteCode = image.ToLowerInvariant() switch
        {
            // Downloaders and script hosts are abused to pull a second stage off the network, which is what makes them detectable at all.
            "certutil.exe" => (command.Contains("urlcache", StringComparison.OrdinalIgnoreCase) ||
                command.Contains("verifyctl", StringComparison.OrdinalIgnoreCase)) && RemoteCode.IsMatch(command),
            "bitsadmin.exe" => command.Contains("/transfer", StringComparison.OrdinalIgnoreCase) && RemoteCode.IsMatch(command),
            // rundll32 is included: it runs script via `mshtml,RunHTMLApplication <remote>` and via `url.dll,FileProtocolHandler <remote>`.
            "mshta.exe" => RemoteCode.IsMatch(command),
            "rundll32.exe" => ScriptOrShare.IsMatch(command) || RemoteCode.IsMatch(command) && !BrowserHandoff.IsMatch(command),
            // regsvr32 only takes a remote target behind /i:.
            "regsvr32.exe" => command.Contains("/i:", StringComparison.OrdinalIgnoreCase) && RemoteCode.IsMatch(command),
            _ => false
        };
        if (fetchesRemoteCode)
        {
            return Finding("lolbin_remote_code", "host.suspicious_process", Severity.High,
                $"Sysmon: the Windows tool {image} was used to fetch or run code from the network.", null, image);
        }
        // Only the dash-style switch forms in EncodedPowerShell count; the dedupe key is the
        // parent, so many encoded runs from one parent collapse to one finding.
        if ((image.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase) || image.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase)) &&
            EncodedPowerShell.IsMatch(command))
        {
            return Finding("encoded_powershell", "host.suspicious_process", Severity.Medium,
                $"Sysmon: PowerShell ran an encoded command (started by {parent}).", null, parent);
        }
        return null;
    }

    /// <summary>
    /// The machine connected out: to a listed address, or to a flag-grade one that is recorded but not blocked.
    /// </summary>
    private static SysmonFinding? NetworkConnect(IReadOnlyDictionary<string, string> fields, ThreatIndicators indicators,
        ThreatIndicators? flagged)
    {
        // Only outbound connections count; an inbound connection from a listed address is ignored
        // here.
        if (!Field(fields, "Initiated").Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string destination = Field(fields, "DestinationIp");
        // The main feed takes priority; a destination on both feeds reports as listed, never as
        // flagged.
        string? listed = indicators.MatchAddress(destination);
        if (listed is null)
        {
            string? flagList = flagged?.MatchAddress(destination);
            // A flagged match whose address cannot be made canonical is dropped, so the throttle
            // key and indicator are always the canonical form.
            if (flagList is not null && FlagTier.CanonicalAddress(destination) is string flaggedAddress)
            {
                return Finding("flagged_destination", "reputation.flagged", Severity.Low,
                    $"Sysmon: {Name(fields, "Image")} connected to {flaggedAddress}, {flagList}; recorded only, never blocked.", flaggedAddress, flaggedAddress);
            }
            return null;
        }
        string image = Name(fields, "Image");
        return Finding("listed_destination", "host.malware_contact", Severity.High,
            $"Sysmon: {image} connected to {destination}, which is listed by {listed}.", destination, image + ">" + destination);
    }

    /// <summary>
    /// The machine looked up a name a feed lists: the lookup counts even when the connection is never made.
    /// </summary>
    private static SysmonFinding? DnsQuery(IReadOnlyDictionary<string, string> fields, ThreatIndicators indicators)
    {
        string name = Field(fields, "QueryName");
        string? listed = indicators.MatchDomain(name);
        if (listed is null)
        {
            return null;
        }
        string image = Name(fields, "Image");
        // Trailing dot and case are stripped so "Bad.Example." and "bad.example" share one dedupe
        // key.
        string domain = name.Trim().TrimEnd('.').ToLowerInvariant();
        return Finding("listed_domain", "host.malware_contact", Severity.High,
            $"Sysmon: {image} looked up {domain}, which is listed by {listed}.", domain, image + ">" + domain);
    }

    /// <summary>
    /// A kernel driver loaded without a valid signature. A rootkit cannot run without one, so this is worth an operator's attention always.
    /// </summary>
    private static SysmonFinding? DriverLoad(IReadOnlyDictionary<string, string> fields)
    {
        bool signed = Field(fields, "Signed").Equals("true", StringComparison.OrdinalIgnoreCase);
        bool valid = Field(fields, "SignatureStatus").Equals("Valid", StringComparison.OrdinalIgnoreCase);
        // Both the Signed and SignatureStatus fields must agree; a missing field counts as
        // unsigned and reports.
        if (signed && valid)
        {
            return null;
        }
        string driver = Name(fields, "ImageLoaded");
        return Finding("unsigned_driver", "host.driver_unsigned", Severity.High,
            $"Sysmon: the kernel driver {driver} loaded without a valid signature.", null, driver);
    }

    private static SysmonFinding? RemoteThread(IReadOnlyDictionary<string, string> fields)
    {
        // Trust is by raw path prefix only, lower-cased; a source under System32 never reports a
        // remote thread.
        if (Trusted(Field(fields, "SourceImage")))
        {
            return null;
        }
        string target = Name(fields, "TargetImage");
        return Finding("remote_thread", "host.process_injection", Severity.Medium,
            $"Sysmon: {Name(fields, "SourceImage")} started a thread inside {target}; malware uses this to hide in other programs.",
            null, Name(fields, "SourceImage") + ">" + target);
    }

    /// <summary>
    /// A program opened another with permission to read its memory, which is how credentials are taken from the Windows login process.
    /// Benign security software does exactly this, so the source must be something Windows ships or trusts, and one with an unexpected image
    /// name still reports.
    /// </summary>
    private static SysmonFinding? LoginProcessAccess(IReadOnlyDictionary<string, string> fields,
        Func<string, bool>? isMicrosoftSigned)
    {
        if (!Name(fields, "TargetImage").Equals("lsass.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The granted access is a bit mask reported in hex, e.g. 0x1010 or 0x1FFFFF.
        string granted = Field(fields, "GrantedAccess");
        // A value without the 0x prefix or not parsable as hex becomes 0, which the read-memory
        // check below then ignores.
        uint mask = granted.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(granted.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint parsed)
            ? parsed : 0;
        // 0x0010 is the read-memory right; without it the access is not a credential read.
        if ((mask & 0x0010) == 0)
        {
            return null; // opening the login process for other reasons is normal and is not reported
        }
        // Path trust is checked first and needs no signature callback; only the Click-to-Run
        // exception consults it.
        if (Trusted(Field(fields, "SourceImage")) || KnownReader(fields, mask, isMicrosoftSigned))
        {
            return null;
        }
        string source = Name(fields, "SourceImage");
        return Finding("lsass_read", "host.credential_access", Severity.High,
            "Sysmon: " + source + " read the memory of the Windows login process (lsass); this is how passwords are stolen.", null, source);
    }

    /// <summary>
    /// The narrow case the generic trusted-source rule misses: Office's Click-to-Run service reading the login process. Exact image path, no
    /// access beyond <see cref="KnownReaderAccess"/>, a call trace through only its own image and core system libraries, plus a valid
    /// Microsoft signature. A binary that merely sits in the right folder without that shape still reports.
    /// </summary>
    private static bool KnownReader(IReadOnlyDictionary<string, string> fields, uint mask, Func<string, bool>? isMicrosoftSigned)
    {
        string source = Field(fields, "SourceImage");
        // Any right outside KnownReaderAccess disqualifies, e.g. mask 0x1FFFFF fails while 0x1410
        // passes.
        if (isMicrosoftSigned is null || !KnownLoginProcessReaders.Contains(source) || (mask & ~KnownReaderAccess) != 0)
        {
            return false;
        }
        string[] frames = Field(fields, "CallTrace").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty or missing call trace fails, so the exception cannot be earned without evidence
        // of the call path.
        if (frames.Length == 0)
        {
            return false;
        }
        foreach (string frame in frames)
        {
            int split = frame.LastIndexOf('+');
            // Frames look like "path+offset"; the last '+' separates them, and a frame without one
            // is compared whole.
            string module = split > 0 ? frame[..split] : frame;
            if (!module.Equals(source, StringComparison.OrdinalIgnoreCase) && !SystemTraceModules.Contains(module))
            {
                return false;
            }
        }
        // The signature check comes last so the callback runs only for records that already fit
        // every other condition.
        return isMicrosoftSigned(source);
    }

    private static bool Trusted(string path)
    {
        // Prefixes are lower-case with backslashes; a path written with forward slashes or a
        // different drive letter is not trusted.
        string lower = path.ToLowerInvariant();
        return TrustedImagePrefixes.Any(prefix => lower.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// A program set its autorun entry from outside the installed-program directories: registered to start again on every boot, from a place
    /// software does not normally run from. Deleting one is cleanup, not persistence.
    /// </summary>
    private static SysmonFinding? AutorunChange(IReadOnlyDictionary<string, string> fields)
    {
        string operation = Field(fields, "EventType");
        // Any other EventType, including an absent one, is treated as a write and evaluated.
        if (operation.Equals("DeleteValue", StringComparison.OrdinalIgnoreCase) || operation.Equals("DeleteKey", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string path = Field(fields, "Image").ToLowerInvariant();
        // c:\windows\ covers System32 and every other Windows folder, so anything under it never
        // reports autorun changes.
        if (InstalledProgramPrefixes.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal)))
        {
            return null;
        }
        string image = Name(fields, "Image");
        return Finding("autorun_change", "host.persistence_change", Severity.Medium,
            "Sysmon: " + image + ", running from outside the program folders, changed an autorun registry entry.", null, image);
    }

    /// <summary>
    /// An image was replaced in a running process: the program was swapped out without it ever being saved, the classic way one executable is
    /// made to behave as another.
    /// </summary>
    private static SysmonFinding? Tampering(IReadOnlyDictionary<string, string> fields)
    {
        // Sysmon event 25 has other tampering types; only image replacement is reported.
        if (!Field(fields, "Type").Equals("Image is replaced", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string target = Name(fields, "Image");
        return Finding("image_replaced", "host.process_tampering", Severity.High,
            "Sysmon: the program image of " + target + " was replaced in memory (process hollowing).", null, target);
    }

    /// <summary>The field's value, or empty when the event does not carry it.</summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, string name) => fields.TryGetValue(name, out string? value) ? value : "";

    /// <summary>
    /// A program's file name, which is what a detection should show: the full path can carry a user name the engine does not ask for.
    /// </summary>
    private static string Name(IReadOnlyDictionary<string, string> fields, string name)
    {
        // Splitting on both separators keeps only the final component, so a user folder in the
        // path never reaches a summary.
        string value = Field(fields, name).Trim();
        int split = value.LastIndexOfAny(['\\', '/']);
        string file = split >= 0 ? value[(split + 1)..] : value;
        // Only letters, digits, space, '-', '.' and '_' survive, so control characters or markup
        // in a field cannot reach a summary.
        file = new string(file.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_').ToArray()).Trim();
        // Capped at 64 characters; a longer name is cut, so two long names sharing a prefix share
        // a dedupe key.
        return file.Length == 0 ? "an unknown program" : file.Length > 64 ? file[..64] : file;
    }

    /// <summary>
    /// The key is prefixed with the rule so different rules on the same image never suppress each
    /// other; lower-casing makes case variants one finding.
    /// </summary>
    private static SysmonFinding Finding(string rule, string category, Severity severity, string summary, string? indicator, string key) =>
        new(rule, category, severity, summary, indicator, rule + ":" + key.ToLowerInvariant());
}

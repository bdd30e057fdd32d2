using System.Globalization;
using LansaVio.Core.Model;

namespace LansaVio.Core.Kernel;

/// <summary>
/// Turns kernel events into detections. A rule fires only on what sets malware apart: an Office
/// program or a network service starting a shell (a poisoned document, a web shell), a program run
/// from a temporary folder, a program reading or writing another's memory (a password store's
/// above all), or taking control of another's threads. Connections are not judged here: the beacon
/// scoring takes them.
/// </summary>
/// <remarks>
/// The trust test (a path of the operating system or one signed by its maker) clears the actor of
/// an access, of a take-over and of a program in a temporary folder; without one nothing is
/// trusted. The same finding is reported once per <see cref="RepeatAfter"/>.
/// </remarks>
public sealed class KernelRules
{
    /// <summary>A program started by an unlikely parent, or from a temporary folder.</summary>
    internal const string SuspiciousProcess = "host.suspicious_process";

    /// <summary>A program reached into another's memory or threads.</summary>
    internal const string ProcessInjection = "host.process_injection";

    /// <summary>A program reached into a process that holds passwords.</summary>
    internal const string CredentialAccess = "host.credential_access";

    /// <summary>How long one finding is left alone after it was reported.</summary>
    internal static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

    private const int MaxRemembered = 4096;

    private static readonly HashSet<string> OfficeApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "onenote.exe", "msaccess.exe", "mspub.exe", "visio.exe",
    };

    // Programs that answer the network and never need a shell to do it.
    private static readonly HashSet<string> NetworkServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "nginx", "apache2", "httpd", "lighttpd", "php-fpm", "mysqld", "mariadbd", "postgres",
        "w3wp.exe", "httpd.exe", "nginx.exe", "sqlservr.exe", "php-cgi.exe",
    };

    private static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "sh", "bash", "dash", "zsh", "ksh", "csh", "tcsh", "busybox",
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe",
    };

    // Processes whose memory holds passwords or keys.
    private static readonly HashSet<string> CredentialHolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "lsass.exe", "sshd", "ssh-agent", "gpg-agent", "gnome-keyring-daemon",
    };

    private static readonly string[] TemporaryFolders =
    [
        "/tmp/", "/var/tmp/", "/dev/shm/", @"\appdata\local\temp\", @"\windows\temp\",
    ];

    private readonly Func<string, bool>? trusted;
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private long events;

    /// <param name="trusted">Whether a program path belongs to the operating system; null trusts nothing.</param>
    public KernelRules(Func<string, bool>? trusted) => this.trusted = trusted;

    /// <summary>Kernel events judged so far.</summary>
    public long Events => Interlocked.Read(ref events);

    /// <summary>The finding an event is, or null.</summary>
    public Detection? Evaluate(KernelEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        Interlocked.Increment(ref events);
        string image = Name(e.Image);
        return e.Kind switch
        {
            KernelEventKind.ProcessStart => ProcessStart(e, image),
            KernelEventKind.ProcessAccess or KernelEventKind.ProcessControl => Reach(e, image),
            _ => null,
        };
    }

    private Detection? ProcessStart(KernelEvent e, string image)
    {
        string parent = Name(e.ParentImage);
        if (Shells.Contains(image) && (OfficeApps.Contains(parent) || NetworkServices.Contains(parent)))
        {
            string why = OfficeApps.Contains(parent)
                ? "an Office document starting a shell or script host is a common malware step."
                : "a network service starting a shell is how a web shell or an exploited service runs commands.";
            return Report(e, "child_shell", parent + ">" + image, SuspiciousProcess, Severity.High,
                $"{parent} started {image}; {why}");
        }

        string path = e.Image.Replace('\\', '/').ToLowerInvariant();
        string windowsPath = e.Image.Replace('/', '\\').ToLowerInvariant();
        if (TemporaryFolders.Any(folder => folder[0] == '/' ? path.StartsWith(folder, StringComparison.Ordinal)
                : windowsPath.Contains(folder, StringComparison.Ordinal))
            && !Trusted(e.Image))
        {
            return Report(e, "temp_program", e.Image, SuspiciousProcess, Severity.Medium,
                $"{image} was started from a temporary folder ({e.Image}, by {Known(parent)}); malware unpacks and runs itself from there.");
        }

        return null;
    }

    private Detection? Reach(KernelEvent e, string image)
    {
        // A process may do anything to itself, and the system's own programs reach into others
        // all the time.
        if (e.TargetPid == e.Pid || Trusted(e.Image))
        {
            return null;
        }

        string target = Name(e.TargetImage);
        if (e.Kind == KernelEventKind.ProcessAccess && CredentialHolders.Contains(target))
        {
            return Report(e, "credential_read", image + ">" + target, CredentialAccess, Severity.High,
                $"{Known(image)} reached into the memory of {target} (process {Number(e.TargetPid)}), which holds passwords and keys; this is how they are stolen.");
        }

        return e.Kind == KernelEventKind.ProcessAccess
            ? Report(e, "memory_access", image + ">" + Known(target), ProcessInjection, Severity.Medium,
                $"{Known(image)} read or wrote the memory of {Known(target)} (process {Number(e.TargetPid)}); malware uses this to hide in other programs.")
            : Report(e, "thread_control", image + ">" + Known(target), ProcessInjection, Severity.Medium,
                $"{Known(image)} took control of the threads of {Known(target)} (process {Number(e.TargetPid)}); malware uses this to run inside other programs.");
    }

    private Detection? Report(KernelEvent e, string rule, string key, string category, Severity severity, string summary)
    {
        lock (gate)
        {
            // A time before the stored one (a clock change) does not hold the finding back.
            if (reported.TryGetValue(rule + ":" + key, out var before) && e.At - before < RepeatAfter && e.At >= before)
            {
                return null;
            }

            if (reported.Count >= MaxRemembered)
            {
                reported.Clear();
            }

            reported[rule + ":" + key] = e.At;
        }

        var evidence = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["rule"] = rule,
            ["kind"] = e.Kind.ToString(),
            ["pid"] = e.Pid,
            ["image"] = e.Image,
        };
        if (e.Kind == KernelEventKind.ProcessStart)
        {
            evidence["parent_pid"] = e.ParentPid;
            evidence["parent_image"] = e.ParentImage;
        }
        else
        {
            evidence["target_pid"] = e.TargetPid;
            evidence["target_image"] = e.TargetImage;
        }

        return new Detection(category, severity, summary, evidence: evidence, observedAt: Detection.FormatTimestamp(e.At));
    }

    private bool Trusted(string path) => path.Length > 0 && trusted is not null && trusted(path);

    // The bare program name of a Windows or a Linux path.
    private static string Name(string path)
    {
        int slash = path.LastIndexOfAny(['/', '\\']);
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    private static string Known(string name) => name.Length > 0 ? name : "an unknown program";

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}

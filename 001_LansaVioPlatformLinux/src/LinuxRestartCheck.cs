using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LansaVio.Platform.Linux;

/// <summary>The output of one run of a program.</summary>
public sealed record ProgramOutput(int ExitCode, string Output);

/// <summary>
/// Whether the host is waiting for a restart after installed updates. Four mechanisms, in order of reliability:
///
/// - <b>Flag files</b> (Debian and Ubuntu): /run/reboot-required exists once a restart is needed; its companion .pkgs file names the packages.
/// - <b>needs-restarting -r</b> (RHEL, Rocky, Alma, Fedora): reads the restartdir transaction tracking the package manager keeps anyway.
/// - <b>kernel</b>: the running release against the newest installed one. Only for distributions whose transactions expose no usable restartdir.
/// - <b>reboot-needed</b> (SUSE): a flag file as well; needs-restarting on SUSE is the SUSE policy tool and does not honour the exit code.
///
/// The parsing is pure; the effects are the flag files under the host root and one program invocation.
/// </summary>
public static class LinuxRestartCheck
{
    /// <summary>The flag file Debian's update notifier creates after an update that needs a restart.</summary>
    public static IReadOnlyList<string> DebianFlags { get; } = ["/run/reboot-required", "/var/run/reboot-required"];

    /// <summary>openSUSE's restart flag file: same channel as Debian; needs-restarting on SUSE is the SUSE policy tool and is not consulted.</summary>
    public static IReadOnlyList<string> SuseFlags { get; } = ["/run/reboot-needed", "/var/run/reboot-needed"];

    /// <summary>The method names under which this check reports.</summary>
    public const string FlagMethod = "reboot-required";
    public const string SuseMethod = "reboot-needed";
    public const string NeedsRestartingMethod = "needs-restarting";
    public const string KernelMethod = "kernel";

    /// <summary>
    /// Caps how many releases InstalledKernels collects, whatever the directories hold.
    /// </summary>
    private const int MaxKernels = 256;
    /// <summary>
    /// Program output beyond 64 KiB is cut off before it reaches the parsers.
    /// </summary>
    private const int MaxOutput = 65_536;

    /// <summary>How often needs-restarting -r is run; a transaction check is cheap but needs no more frequent answer.</summary>
    public static readonly TimeSpan NeedsRestartingEvery = TimeSpan.FromHours(1);

    /// <summary>The budget for needs-restarting.</summary>
    public static readonly TimeSpan NeedsRestartingTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether needs-restarting found a restart necessary. The tool says "Reboot is required" or "Reboot should not be necessary"; any other
    /// output is unknown rather than false.
    /// </summary>
    public static bool? ParseNeedsRestarting(string output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // "Reboot is required" is checked first, so output containing both a positive and a
        // negative phrase counts as needing a restart.
        if (output.Contains("Reboot is required", StringComparison.Ordinal))
        {
            return true;
        }
        // Only these known negative phrases give false; empty or unfamiliar output gives null, so
        // a changed tool is not read as "no restart".
        return output.Contains("No core libraries or services have been updated", StringComparison.Ordinal)
            || output.Contains("Reboot should not be necessary", StringComparison.Ordinal)
            || output.Contains("Reboot is probably not necessary", StringComparison.Ordinal)
                ? false
                : null;
    }

    /// <summary>The package names in needs-restarting's list, deduplicated in order; a host with hundreds of changed services still yields a readable event.</summary>
    public static IReadOnlyList<string> NeedsRestartingPackages(string output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Splits on '\n' and trims a trailing '\r', so CRLF output yields the same names; at most
        // 1000 distinct names are returned.
        return [.. output.Split('\n')
            .Select(line => PackageLine.Match(line.TrimEnd('\r')))
            .Where(match => match.Success)
            .Select(match => match.Groups["package"].Value)
            .Distinct(StringComparer.Ordinal)
            .Take(1000)];
    }

    /// <summary>
    /// Matches list lines such as "  * kernel-core" and captures the single token after the
    /// asterisk; a line with more words after it is not matched.
    /// </summary>
    private static readonly Regex PackageLine = new(@"^\s*\*\s+(?<package>\S+)\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The part of a kernel release that ties it to one kernel flavour: the digits are dropped, so 5.14.0-570.el9 belongs to the same
    /// family as 5.14.0-503.el9, while an rt or an -azure kernel does not.
    /// </summary>
    public static string KernelKind(string release)
    {
        ArgumentNullException.ThrowIfNull(release);
        // 5.14.0-570.el9 splits into 5, 14, 0, 570, el9; after the digits go only "el" is left, so
        // the kind is "el".
        var parts = release.Split(['.', '-', '_', '+', '~'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => new string([.. word.Where(character => !char.IsAsciiDigit(character))]))
            .Where(word => word.Length > 0);
        return string.Join('.', parts);
    }

    /// <summary>
    /// Orders two kernel releases by their revision: the numbers compared segment by segment, so 5.14.0-1000.el9 is newer than
    /// 5.14.0-999.el9 even though it sorts first as a string.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        var first = Segments(left);
        var second = Segments(right);
        for (var index = 0; index < Math.Min(first.Count, second.Count); index++)
        {
            var a = first[index];
            var b = second[index];
            // Segments never returns an empty string, so a[0] is always valid.
            var aDigit = char.IsAsciiDigit(a[0]);
            var bDigit = char.IsAsciiDigit(b[0]);
            if (aDigit != bDigit)
            {
                // A number above a word says nothing, so the word releases sort below the numbered ones
                return aDigit ? 1 : -1;
            }
            int order;
            if (aDigit)
            {
                // Leading zeros are dropped and then length decides first, so "010" equals "10"
                // and "1000" beats "999" without parsing, with no overflow for long digit runs.
                var leftDigits = a.TrimStart('0');
                var rightDigits = b.TrimStart('0');
                order = leftDigits.Length != rightDigits.Length ? leftDigits.Length.CompareTo(rightDigits.Length) : string.CompareOrdinal(leftDigits, rightDigits);
            }
            else
            {
                order = string.CompareOrdinal(a, b);
            }
            if (order != 0)
            {
                return Math.Sign(order);
            }
        }
        // When every shared segment is equal, the release with more segments is newer: 5.14.0-570
        // is newer than 5.14.0.
        return first.Count.CompareTo(second.Count);
    }

    /// <summary>The installed release of the running kernel's flavour that is newer than the running one, or null when the running kernel is the newest or of another flavour.</summary>
    public static string? NewerKernel(string running, IEnumerable<string> installed)
    {
        ArgumentNullException.ThrowIfNull(running);
        ArgumentNullException.ThrowIfNull(installed);
        var kind = KernelKind(running);
        string? best = null;
        foreach (var release in installed)
        {
            // Only releases of the same kind are compared, so an rt kernel never counts as an
            // update for a generic one.
            if (KernelKind(release) == kind
                && CompareVersions(release, running) > 0
                && (best is null || CompareVersions(release, best) > 0))
            {
                best = release;
            }
        }
        return best;
    }

    /// <summary>The newest installed release of the given release's kernel flavour, whether it is newer than the running one or not.</summary>
    public static string? NewestOfKind(string running, IEnumerable<string> installed)
    {
        ArgumentNullException.ThrowIfNull(running);
        ArgumentNullException.ThrowIfNull(installed);
        var kind = KernelKind(running);
        var candidates = installed.Where(release => KernelKind(release) == kind).ToList();
        // Can return the running release itself, or an older one when the running kernel is
        // missing from the installed list.
        return candidates.Count == 0 ? null : candidates.Aggregate((best, next) => CompareVersions(next, best) > 0 ? next : best);
    }

    /// <summary>The release the host has kept running since boot (/proc/sys/kernel/osrelease through the host root), or null when there is no usable /proc they can read.</summary>
    public static string? RunningKernel(LinuxSourceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var path = settings.HostPath("/proc/sys/kernel/osrelease");
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using var reader = new StreamReader(path, Encoding.UTF8);
            var value = reader.ReadLine()?.Trim();
            // The same shape rule as installed releases, so a value read from /proc can be
            // compared with directory names.
            return value is { Length: > 0 and <= 128 } && IsRelease(value) ? value : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The kernels installed on the host, taken from the host root (/boot/vmlinuz-* and /lib/modules or /usr/lib/modules) and deduplicated; a
    /// host that stores both breaks nothing. A directory listing with no kernel in it is a valid answer.
    /// </summary>
    public static IReadOnlyList<string> InstalledKernels(LinuxSourceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // An ordinal SortedSet merges the same release found in /boot and in both module trees and
        // gives a stable order.
        var found = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in Entries(settings.HostPath("/boot")))
        {
            var name = Path.GetFileName(entry);
            if (!name.StartsWith("vmlinuz-", StringComparison.Ordinal) || found.Count >= MaxKernels)
            {
                continue;
            }
            var release = name["vmlinuz-".Length..];
            // Rescue images are named vmlinuz-0-rescue-<id>, which starts with a digit and passes
            // IsRelease, so they are excluded by name.
            if (IsRelease(release) && !release.Contains("rescue", StringComparison.Ordinal))
            {
                found.Add(release);
            }
        }
        foreach (var directory in ModuleDirectories)
        {
            foreach (var entry in Entries(settings.HostPath(directory)))
            {
                var release = Path.GetFileName(entry);
                if (!IsRelease(release) || found.Count >= MaxKernels)
                {
                    continue;
                }
                // Only a module directory holding modules.dep or vmlinuz counts, so a directory
                // that lingers after removal is skipped.
                if (File.Exists(Path.Combine(entry, "modules.dep")) || File.Exists(Path.Combine(entry, "vmlinuz")))
                {
                    found.Add(release);
                }
            }
        }
        return [.. found];
    }

    /// <summary>A kernel release, as uname and the file names composed of one produce.</summary>
    private static bool IsRelease(string value)
        => value.Length is > 0 and <= 128 && char.IsAsciiDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_' or '+' or '~');

    /// <summary>The version-bearing segments of a release, each run of digits or of letters on its own.</summary>
    private static List<string> Segments(string value)
    {
        List<string> segments = [];
        var index = 0;
        while (index < value.Length)
        {
            if (!char.IsAsciiLetterOrDigit(value[index]))
            {
                index++;
                continue;
            }
            var digit = char.IsAsciiDigit(value[index]);
            var start = index;
            // Splits digit and letter runs apart even without a separator: "el9" gives "el" and
            // "9".
            while (index < value.Length && char.IsAsciiLetterOrDigit(value[index]) && char.IsAsciiDigit(value[index]) == digit)
            {
                index++;
            }
            segments.Add(value[start..index]);
        }
        return segments;
    }

    /// <summary>The entries of a host directory, which is empty when there is nothing there or none of it can be read.</summary>
    private static IEnumerable<string> Entries(string hostDirectory)
    {
        try
        {
            return !Directory.Exists(hostDirectory)
                ? []
                : [.. Directory.EnumerateFileSystemEntries(hostDirectory).Take(4096)];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The module trees, whose directories are named by release: Debian's habit and RHEL's.</summary>
    public static IReadOnlyList<string> ModuleDirectories { get; } = ["/lib/modules", "/usr/lib/modules"];

    /// <summary>Runs a program from the PATH and returns what it printed; null when it is not installed or cannot be started, and an exit code of -1 with its own text when it timed out.</summary>
    public static ProgramOutput? Run(string program, IReadOnlyList<string> arguments, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(arguments);
        var info = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        // Forces the C locale so the English phrases ParseNeedsRestarting looks for are printed
        // untranslated.
        info.Environment["LC_ALL"] = "C";
        info.Environment["LANG"] = "C";
        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                return null;
            }
            // Both streams are read at the same time, before waiting, so a child that fills one
            // pipe cannot block while the other is read.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Already finished
                }
                // Waits after the kill so the process is reaped before it is disposed.
                process.WaitForExit();
                return new ProgramOutput(-1, "timed out");
            }
            // The parameterless wait also waits for redirected output to reach end of stream, so
            // the reads below are complete.
            process.WaitForExit();
            // Stdout comes first, so the cap cuts stderr first.
            var output = stdout.Result + "\n" + stderr.Result;
            return new ProgramOutput(process.ExitCode, output.Length > MaxOutput ? output[..MaxOutput] : output);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}

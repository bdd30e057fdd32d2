/*
 * Decides whether a process may be frozen, then freezes or thaws it. Refusal is a pure check meant
 * to run before Suspend. Suspend and Resume pick one of two paths: on Windows they open the
 * process, call the ntdll suspend or resume routine and close the handle; elsewhere they send a
 * stop or continue signal through libc kill. Both paths throw InvalidOperationException on failure
 * and return a short outcome sentence on success.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace LansaVio.Core.Response;

/// <summary>
/// Suspends and resumes one process: holds every thread, so the process stops doing anything but
/// keeps its memory, open files and connections exactly as they are.
/// </summary>
public static class ProcessFreezer
{
    /// <summary>Programs that must never be frozen, because the system or the sensor depends on them.</summary> 
    public static IReadOnlySet<string> NeverFreeze { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "system", "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe",
        "svchost.exe", "explorer.exe", "dwm.exe", "fontdrvhost.exe", "lsaiso.exe", "registry",
        "memcompression", "lansavio-agent.exe", "lansavio-tray.exe",
        "systemd", "init", "sshd", "lansavio-agent", "dbus-daemon", "journald", "systemd-journald",
        "systemd-logind",
    };

    /// <summary>Why this process must not be frozen, or null when it may be. Testable without killing anything.</summary>
    public static string? Refusal(int pid, string program, Func<string, bool>? microsoftSigned = null)
    {
        // Checks run in order and the first match gives the reason. Pids up to 4 and the sensor's
        // own pid are refused before the program is even looked at.
        if (pid <= 4 || pid == Environment.ProcessId)
        {
            return "a system process or the sensor itself";
        }
        if (string.IsNullOrEmpty(program))
        {
            return "the program could not be identified";
        }
        string name = Path.GetFileName(program);
        // Only the file name is compared, ignoring case, so a listed name is refused from any
        // directory.
        if (NeverFreeze.Contains(name))
        {
            return name + " is never frozen";
        }
        if (OperatingSystem.IsWindows())
        {
            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The trailing backslash keeps a sibling folder such as C:\WindowsApps from matching
            // C:\Windows. An empty folder path skips this check.
            if (windowsDirectory.Length > 0 &&
                program.StartsWith(windowsDirectory + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return "a program of Windows itself";
            }
            // The signature test is supplied by the caller; without one, this step is skipped and
            // the process may be frozen.
            if (microsoftSigned is not null && microsoftSigned(program))
            {
                return "a program signed by Microsoft";
            }
        }
        return null;
    }

    public static string Suspend(int pid)
    {
        return OperatingSystem.IsWindows() ? Windows(pid, suspend: true) : Signal(pid, 19, "frozen");
    }

    public static string Resume(int pid)
    {
        return OperatingSystem.IsWindows() ? Windows(pid, suspend: false) : Signal(pid, 18, "running again");
    }

    private static string Windows(int pid, bool suspend)
    {
        IntPtr handle = OpenProcess(0x0800, false, pid);
        if (handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("process " + pid.ToString() + " cannot be opened (error " + Marshal.GetLastWin32Error().ToString() + ")");
        }
        // The finally closes the handle whether the native call succeeds or throws.
        try
        {
            int status = suspend ? NtSuspendProcess(handle) : NtResumeProcess(handle);
            // A nonzero status means failure and is reported as eight hex digits.
            if (status != 0)
            {
                throw new InvalidOperationException(
                    "process " + pid.ToString() + (suspend ? " could not be frozen" : " could not be resumed") +
                    " (status 0x" + status.ToString("X8", CultureInfo.InvariantCulture) + ")");
            }
            return "process " + pid.ToString() + (suspend ? " frozen" : " running again");
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>Signal 19 stops a process on Linux, 18 lets it continue.</summary>
    private static string Signal(int pid, int signal, string outcome)
    {
        // kill returns 0 on success; otherwise the error number is read right after the call and
        // put in the exception.
        if (kill(pid, signal) != 0)
        {
            throw new InvalidOperationException("process " + pid.ToString() + " could not be signalled (errno " + Marshal.GetLastWin32Error().ToString() + ")");
        }
        return "process " + pid.ToString() + " " + outcome;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr process);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr process);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}

using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LansaVio.Core.Persistence;
using Microsoft.Win32;

namespace LansaVio.Platform.Windows;

/// <summary>Read-only inventory of the machine's autostart places.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class WindowsPersistence
{
    /// <summary>Run/RunOnce key paths inspected under each hive.</summary>
    private static readonly string[] RunPaths =
    [
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
    ];
    /// <summary>Bound on stored command/line length; full-definition hashes stand.</summary>
    private const int CommandLimit = 300;

    /// <summary>Surfaces that could not be read, for the clean scan's caveat.</summary>
    public IReadOnlyList<string> Unreadable { get; private set; } = [];

    /// <summary>Every surface readable under this account, with content hashes.</summary>
    public IReadOnlyCollection<PersistenceEntry> Scan()
    {
        var result = new List<PersistenceEntry>();
        var unreadable = new List<string>();
        Tasks(result, unreadable);
        Services(result, unreadable);
        RunKeys(result, unreadable);
        StartupFolders(result, unreadable);
        Winlogon(result, unreadable);
        Ifeo(result, unreadable);
        QuietPlaces(result, unreadable);
        Unreadable = unreadable;
        return result;
    }

    /// <summary>Scheduled task definitions under System32\Tasks.</summary>
    private static void Tasks(List<PersistenceEntry> result, List<string> unreadable)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var tasks = Path.Combine(root is { Length: > 0 } ? root : @"C:\Windows\System32", "Tasks");
        try
        {
            foreach (var path in Directory.EnumerateFiles(
                         tasks, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Take(5_000))
            {
                try
                {
                    var definition = File.ReadAllBytes(path);
                    var name = "\\" + Path.GetRelativePath(tasks, path);
                    result.Add(new PersistenceEntry("task", name, TaskCommand(definition), Hash(definition),
                        name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    unreadable.Add(path);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            unreadable.Add("scheduled tasks");
        }
    }

    /// <summary>Command this task definition will run (exec command, then arguments), for compact display.</summary>
    public static string TaskCommand(byte[] definition)
    {
        try
        {
            var xml = Encoding.Unicode.GetString(definition);
            if (!xml.Contains("<Task", StringComparison.Ordinal)) xml = Encoding.UTF8.GetString(definition);
            var start = xml.IndexOf('<');
            var document = XDocument.Parse(start > 0 ? xml[start..] : xml);
            var exec = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "Exec");
            if (exec is not null)
            {
                var command = exec.Elements().FirstOrDefault(element => element.Name.LocalName == "Command")?.Value ?? "";
                var arguments = exec.Elements().FirstOrDefault(element => element.Name.LocalName == "Arguments")?.Value ?? "";
                return Clip((command + " " + arguments).Trim());
            }
            var classId = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "ClassId")?.Value;
            return classId is not null ? Clip("COM handler " + classId) : "";
        }
        catch (XmlException)
        {
            return "";
        }
    }

    /// <summary>Run/RunOnce values under HKLM and every loaded user hive (the current account included).</summary>
    private static void RunKeys(List<PersistenceEntry> result, List<string> unreadable)
    {
        var hives = new List<(string Prefix, RegistryKey Hive)> { ("HKLM", Registry.LocalMachine) };
        try
        {
            foreach (var name in Registry.Users.GetSubKeyNames().Where(name =>
                         name.StartsWith("S-1-5-21-", StringComparison.Ordinal)
                         && !name.EndsWith("_Classes", StringComparison.Ordinal)))
            {
                if (Registry.Users.OpenSubKey(name) is { } hive) hives.Add(($@"HKU\{name}", hive));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            unreadable.Add(@"users' Run values");
        }
        foreach (var (prefix, hive) in hives)
        {
            foreach (var path in RunPaths)
            {
                try
                {
                    using var key = hive.OpenSubKey(path);
                    if (key is null) continue;
                    foreach (var valueName in key.GetValueNames().Take(500))
                    {
                        var value = key.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
                        result.Add(new PersistenceEntry("run_key", $@"{prefix}\{path}\{valueName}",
                            Clip(value), Hash(Encoding.UTF8.GetBytes(value)), false));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    unreadable.Add($@"{prefix}\{path}");
                }
            }
            if (!ReferenceEquals(hive, Registry.LocalMachine)) hive.Dispose();
        }
    }

    /// <summary>Startup folders: the machine folder and each profile's (common profiles included).</summary>
    private static void StartupFolders(List<PersistenceEntry> result, List<string> unreadable)
    {
        var folders = new List<string?> { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
        try
        {
            var usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
            foreach (var profile in Directory.EnumerateDirectories(usersRoot))
                folders.Add(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            unreadable.Add("users' startup folders");
        }
        foreach (var folder in folders.Where(folder => folder is { Length: > 0 }).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var path in Directory.EnumerateFiles(folder).Take(500))
                {
                    if (Path.GetFileName(path).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var info = new FileInfo(path);
                    // Never read a multi-gigabyte file just to hash it; size + mtime is the fallback.
                    var summary = info.Length > 1_048_576
                        ? $"{info.Length}|{info.LastWriteTimeUtc.Ticks}"
                        : Hash(File.ReadAllBytes(path));
                    result.Add(new PersistenceEntry("startup_folder", path, Path.GetFileName(path), summary, false));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(folder);
            }
        }
    }

    /// <summary>Winlogon Shell/Userinit/Taskman/AppSetup (HKLM).</summary>
    private static void Winlogon(List<PersistenceEntry> result, List<string> unreadable)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            foreach (var valueName in new[] { "Shell", "Userinit", "Taskman", "AppSetup" })
            {
                var value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                if (value is not null)
                    result.Add(new PersistenceEntry("winlogon", valueName, Clip(value),
                        Hash(Encoding.UTF8.GetBytes(value)), false));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            unreadable.Add("Winlogon");
        }
    }

    /// <summary>Image File Execution Options debuggers — the classic accessibility-key persistence.</summary>
    private static void Ifeo(List<PersistenceEntry> result, List<string> unreadable)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options");
            if (root is null) return;
            foreach (var name in root.GetSubKeyNames().Take(5_000))
            {
                using var key = root.OpenSubKey(name);
                if (key?.GetValue("Debugger") is string debugger && debugger.Length > 0)
                    result.Add(new PersistenceEntry("ifeo", name, Clip(debugger),
                        Hash(Encoding.UTF8.GetBytes(debugger)), false));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            unreadable.Add("Image File Execution Options");
        }
    }

    /// <summary>The rest of the quiet autorun machinery, machine-wide: each place emits a
    /// _scanned marker so "inspected, empty" is first-class; entries are binaries these keys load
    /// or hijack outside the ordinary Run/services/task chains.</summary>
    private static void QuietPlaces(List<PersistenceEntry> result, List<string> unreadable)
    {
        void Scanned(string kind) => result.Add(new PersistenceEntry("_scanned", kind, "", "1", false));
        void Add(string kind, string name, string? command)
        {
            if (!string.IsNullOrWhiteSpace(command))
                result.Add(new PersistenceEntry(kind, name, Clip(command), Hash(Encoding.UTF8.GetBytes(command)), false));
        }
        void Guarded(string kind, string label, Action body)
        {
            try { body(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                unreadable.Add(label);
            }
        }
        void Machine(string kind, string path, params string[] values) =>
            Guarded(kind, path, () =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                foreach (var value in values) Add(kind, @"HKLM\" + path + @"\" + value, ValueText(key, value));
            });
        void MachineList(string kind, string path) => // every value of the key, one entry per name
            Guarded(kind, path, () =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                foreach (var name in key?.GetValueNames().Take(200) ?? [])
                    Add(kind, @"HKLM\" + path + @"\" + name, ValueText(key, name));
            });
        void Subkeys(string kind, string path, string value) => // each subkey's single value
            Guarded(kind, path, () =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                foreach (var name in key?.GetSubKeyNames().Take(1_000) ?? [])
                {
                    using var sub = key!.OpenSubKey(name);
                    Add(kind, @"HKLM\" + path + @"\" + name + @"\" + value, ValueText(sub, value));
                }
            });

        // AppInit_DLLs: user32 loads this DLL list into EVERY GUI process — a textbook quiet hook.
        Scanned("appinit");
        Machine("appinit", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", "AppInit_DLLs");
        Machine("appinit", @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Windows", "AppInit_DLLs");

        // AppCertDlls: each DLL is loaded by every process that uses any CreateProcess API.
        Scanned("appcert");
        MachineList("appcert", @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls");

        // LSA packages named in the registry are loaded into the LSA process (lsass) early in boot;
        // the reference list includes the OSConfig copy, which lsass also loads.
        Scanned("lsa_package");
        Machine("lsa_package", @"SYSTEM\CurrentControlSet\Control\Lsa", "Authentication Packages", "Security Packages", "Notification Packages");
        Machine("lsa_package", @"SYSTEM\CurrentControlSet\Control\Lsa\OSConfig", "Security Packages");

        // BootExecute/SetupExecute: native commands the session manager runs before user mode.
        Scanned("boot_execute");
        Machine("boot_execute", @"SYSTEM\CurrentControlSet\Control\Session Manager", "BootExecute", "SetupExecute");

        // Active Setup StubPath: first run of a user's session executes each component's command, once per user.
        Scanned("active_setup");
        Subkeys("active_setup", @"SOFTWARE\Microsoft\Active Setup\Installed Components", "StubPath");

        // Print monitors: LocalSpl loads each monitor DLL into the print subsystem at boot.
        Scanned("print_monitor");
        Subkeys("print_monitor", @"SYSTEM\CurrentControlSet\Control\Print\Monitors", "Driver");

        // W32Time time providers: the DLL is loaded into the time service (running as LocalService).
        Scanned("time_provider");
        Subkeys("time_provider", @"SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders", "DllName");

        // Netsh helper DLLs: loaded into every netsh.exe invocation — an admin tooling channel.
        Scanned("netsh_helper");
        MachineList("netsh_helper", @"SOFTWARE\Microsoft\NetSh");

        // SilentProcessExit MonitorProcess: Windows Error Reporting starts the monitor when the subkey's exe exits.
        Scanned("silent_exit");
        Subkeys("silent_exit", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit", "MonitorProcess");

        // Screen savers: the chosen binary runs on idle. Per loaded user like the Run values,
        // each user marked as scanned; Classes hives never hold screensavers.
        Guarded("screensaver", "users' screen savers", () =>
        {
            foreach (var name in Registry.Users.GetSubKeyNames().Where(name =>
                         name.StartsWith("S-1-5-21-", StringComparison.Ordinal)
                         && !name.EndsWith("_Classes", StringComparison.Ordinal)))
            {
                RegistryKey? desktop;
                try { desktop = Registry.Users.OpenSubKey(name + @"\Control Panel\Desktop"); }
                catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException) { desktop = null; }
                if (desktop is null) { if (!unreadable.Contains("users' screen savers")) unreadable.Add("users' screen savers"); continue; }
                using (desktop)
                {
                    Scanned("screensaver:" + name);
                    Add("screensaver", @"HKU\" + name + @"\Control Panel\Desktop\SCRNSAVE.EXE", ValueText(desktop, "SCRNSAVE.EXE"));
                }
            }
        });

        // PowerShell profiles: never executed, only hashed as evidence. Machine-wide profiles in
        // %SystemRoot% (5.1) and under Program Files (7.x) only.
        Scanned("powershell_profile");
        Guarded("powershell_profile", "PowerShell profiles", () =>
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (var directory in new[]
                     { Path.Combine(system, @"WindowsPowerShell\v1.0"), Path.Combine(programs, @"PowerShell\7") })
            foreach (var name in new[] { "profile.ps1", "Microsoft.PowerShell_profile.ps1" })
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path) && new FileInfo(path).Length <= 1_048_576)
                    result.Add(new PersistenceEntry("powershell_profile", path, name,
                        Hash(File.ReadAllBytes(path)), false));
            }
        });
    }

    /// <summary>A value as text: strings as they are, string arrays joined with "; ", anything else null.</summary>
    internal static string? ValueText(RegistryKey? key, string valueName) =>
        key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) switch
        {
            string text => text,
            string[] lines => string.Join("; ", lines.Where(line => line.Length > 0)),
            _ => null,
        };

    private static string Clip(string text)
    {
        var cleaned = new string(text.Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        return cleaned.Length > CommandLimit ? cleaned[..(CommandLimit - 3)] + "..." : cleaned;
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using LansaVio.Core.Deception;
using LansaVio.Core.Response;
using LansaVio.Core.Support;
using LansaVio.Core.Upgrade;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// <c>lansavio-agent install</c> and <c>uninstall</c> on Windows: the program under Program Files, the sensor service
/// LansaVio (as its own virtual account) and the firewall helper LansaVioFirewall (as LocalSystem), the configuration the
/// installer writes, the folders and their access lists, the LansaVio event log, the auditing the detectors read, the bait
/// folder and the optional enrollment. The Windows programs (sc.exe, icacls, auditpol, net) run through an
/// <see cref="ICommandRunner"/>; an old Aegis sensor found here is taken over first.
/// </summary>
public static class WindowsInstaller
{
    /// <summary>The program's file name in its folder.</summary>
    private const string ProgramFileName = "lansavio-agent.exe";

    /// <summary>The program folder's and the data folder's name.</summary>
    private const string FolderName = "LansaVio";

    /// <summary>The sensor service's account: its virtual account, which exists once the service does.</summary>
    private const string SensorAccount = PrivateFiles.ServiceAccount;

    /// <summary>What sc.exe answers for a service that does not exist (ERROR_SERVICE_DOES_NOT_EXIST).</summary>
    private const int NoSuchService = 1060;

    /// <summary>What sc.exe answers when the service runs already (ERROR_SERVICE_ALREADY_RUNNING).</summary>
    private const int AlreadyRunning = 1056;

    /// <summary>What sc.exe answers when the service does not run (ERROR_SERVICE_NOT_ACTIVE).</summary>
    private const int NotRunning = 1062;

    /// <summary>net.exe's error when the account is a member already (ERROR_MEMBER_IN_ALIAS).</summary>
    private const string AlreadyMember = "1378";

    // Well-known groups by SID, never by name: their names are localized.
    private const string LocalSystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string UsersSid = "S-1-5-32-545";
    private const string EventLogReadersSid = "S-1-5-32-573";

    /// <summary>How long a stopping service is waited for before its files are replaced or it is deleted.</summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(60);

    /// <summary>The two services, the helper first: the sensor asks it for every block.</summary>
    internal static readonly (string Name, string DisplayName, string Account, string Command, string Description)[] Services =
    [
        (FirewallHelperService.Name, "LansaVio Firewall Helper", "LocalSystem", "firewall-helper",
            "Changes the Windows Firewall for the LansaVio sensor, within the limits of its configuration."),
        (AgentService.Name, "LansaVio Sensor", SensorAccount, "service",
            "Watches this PC for intrusions and reports what it finds (LansaVio)."),
    ];

    /// <summary>
    /// Installs or updates the sensor on this PC. An existing configuration is kept; a new one is written from
    /// <see cref="InstallerDefaults"/>. Exit code 0; a step that fails throws, with what it printed.
    /// </summary>
    public static int Install(string? config, string? privateDir, bool auditPolicy, TextWriter output,
        EnrollmentRequest? enrollment, string threatFeeds)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!OperatingSystem.IsWindows())
        {
            throw new ArgumentException("install is for Windows; the Linux package installs the systemd unit");
        }

        RequireAdministrator("install");
        var runner = ProcessCommandRunner.Default;
        var token = CancellationToken.None;
        var steps = new List<string>();
        var dataDirectory = DataDirectory();
        var configPath = Path.GetFullPath(config ?? Path.Combine(dataDirectory, "agent.json"));
        var programDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), FolderName);

        // The services are stopped first: the program files they run cannot be replaced while they run.
        foreach (var service in Services)
        {
            StopServiceAsync(runner, service.Name, token).GetAwaiter().GetResult();
        }

        UpgradeFromAegis(runner, dataDirectory, steps, token);
        CopyProgram(programDirectory, steps);
        var configuration = Configure(configPath, threatFeeds, steps);
        // The enrollment is checked and parked before the services are set up, so a refused one sets up nothing.
        if (enrollment is not null)
        {
            var deferred = DeferredEnrollment.Defer(enrollment, configPath, DateTimeOffset.UtcNow);
            steps.Add("enrollment with " + deferred.Server + " as " + deferred.SensorId
                + " left to the service, which retries until the server answers");
        }

        var privateDirectory = Path.GetFullPath(privateDir ?? DeferredEnrollment.PrivateDirectory(configPath));
        // The configuration's folder is only locked down when it is the installer's own.
        ProtectFoldersAsync(runner,
            string.Equals(Path.GetDirectoryName(configPath), dataDirectory, StringComparison.OrdinalIgnoreCase) ? dataDirectory : null,
            [configuration.StateDirectory, privateDirectory],
            Path.GetDirectoryName(SensorLoop.PublicStatusPath(configuration.StateDirectory))!, steps, token)
            .GetAwaiter().GetResult();
        RegisterEventLog(steps);
        PrepareDecoys(configuration.Decoys, steps);
        if (auditPolicy)
        {
            EnableAuditPolicyAsync(runner, configuration.Decoys, steps, token).GetAwaiter().GetResult();
        }
        else
        {
            steps.Add("the audit policy is left as it is (--no-audit-policy)");
        }

        RegisterServicesAsync(runner, Path.Combine(programDirectory, ProgramFileName), configPath, steps, token)
            .GetAwaiter().GetResult();
        // The virtual account exists only once its service does.
        EventLogReaderAsync(runner, EventLogReadersName(), add: true, steps, token).GetAwaiter().GetResult();
        StartServicesAsync(runner, steps, token).GetAwaiter().GetResult();
        output.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["installed"] = true,
            ["program"] = Path.Combine(programDirectory, ProgramFileName),
            ["configuration"] = configPath,
            ["sensor_id"] = configuration.SensorId,
            ["state"] = configuration.StateDirectory,
            ["private"] = privateDirectory,
            ["services"] = Services.Select(service => service.Name).ToArray(),
            ["steps"] = steps,
            ["next"] = "lansavio-agent doctor checks the installation",
        }));
        return 0;
    }

    /// <summary>
    /// Removes the two services and the firewall rules LansaVio made; the data folder with <paramref name="removeData"/>,
    /// the program folder unless <paramref name="keepProgram"/>. The audit policy stays as it is.
    /// </summary>
    public static int Uninstall(bool removeData, bool keepProgram, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!OperatingSystem.IsWindows())
        {
            throw new ArgumentException("uninstall is for Windows");
        }

        RequireAdministrator("uninstall");
        var runner = ProcessCommandRunner.Default;
        var token = CancellationToken.None;
        var steps = new List<string>();
        var dataDirectory = DataDirectory();
        var programDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), FolderName);
        // While the account still exists, its name still resolves for the group.
        EventLogReaderAsync(runner, EventLogReadersName(), add: false, steps, token).GetAwaiter().GetResult();
        RemoveServicesAsync(runner, steps, token).GetAwaiter().GetResult();
        RemoveRulesAsync(runner, steps, token).GetAwaiter().GetResult();
        if (removeData)
        {
            if (EventLog.Exists(LocalFindingsLog.EventLogName))
            {
                EventLog.Delete(LocalFindingsLog.EventLogName);
                steps.Add("removed the " + LocalFindingsLog.EventLogName + " event log");
            }

            RemoveFolder(dataDirectory, steps);
        }
        else
        {
            steps.Add("kept " + dataDirectory + " and the " + LocalFindingsLog.EventLogName
                + " event log (--remove-data removes them)");
        }

        if (keepProgram)
        {
            steps.Add("kept the program in " + programDirectory);
        }
        else
        {
            RemoveFolder(programDirectory, steps);
        }

        output.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["uninstalled"] = true,
            ["steps"] = steps,
        }));
        return 0;
    }

    /// <summary>
    /// The configuration: an existing one is loaded and kept as it is; otherwise the installer's local-only one is written
    /// beside its state folder. Either way it must load.
    /// </summary>
    internal static AgentConfiguration Configure(string configPath, string threatFeeds, List<string> steps)
    {
        if (File.Exists(configPath))
        {
            var kept = AgentConfiguration.Load(configPath);
            steps.Add("kept the configuration " + configPath);
            Directory.CreateDirectory(kept.StateDirectory);
            return kept;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.WriteAllText(configPath, InstallerDefaults.Configuration(Environment.MachineName,
            DeferredEnrollment.DefaultStateDirectory(configPath), "127.0.0.1", threatFeeds));
        var written = AgentConfiguration.Load(configPath);
        Directory.CreateDirectory(written.StateDirectory);
        steps.Add("wrote the configuration " + configPath + " (sensor " + written.SensorId + ", local only, threat feeds "
            + threatFeeds + ")");
        return written;
    }

    /// <summary>
    /// Each folder gets a fixed, protected access list that what is below it inherits: SYSTEM and the Administrators with
    /// full control, the sensor service with modify, nobody else. The state and private folders are reset first, so every
    /// file in them takes that list, also one written before the service's account existed; what the data folder holds
    /// keeps its own (the isolation policy's folder has a list of its own). The public folder is then opened to the Users
    /// for reading.
    /// </summary>
    internal static async Task ProtectFoldersAsync(ICommandRunner runner, string? dataFolder, IReadOnlyList<string> folders,
        string publicFolder, List<string> steps, CancellationToken token)
    {
        var icacls = SupportFacts.WindowsProgram("icacls.exe");
        var serviceSid = "*" + WindowsServiceSid.For(AgentService.Name);
        var foldersToProtect = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (dataFolder is not null)
        {
            foldersToProtect.Insert(0, dataFolder);
        }

        foreach (var folder in foldersToProtect)
        {
            Directory.CreateDirectory(folder);
            // The data folder's own entries keep their lists: only the grants reach what inherits.
            if (!ReferenceEquals(folder, dataFolder))
            {
                await RequireAsync(runner, icacls, [folder, "/reset", "/t", "/c", "/q"], token).ConfigureAwait(false);
            }

            await RequireAsync(runner, icacls,
                [folder, "/inheritance:r", "/grant:r", "*" + LocalSystemSid + ":(OI)(CI)F", "*" + AdministratorsSid + ":(OI)(CI)F",
                 serviceSid + ":(OI)(CI)M", "/q"], token).ConfigureAwait(false);
            steps.Add("limited " + folder + " to SYSTEM, the Administrators and " + SensorAccount);
        }

        Directory.CreateDirectory(publicFolder);
        await RequireAsync(runner, icacls, [publicFolder, "/grant", "*" + UsersSid + ":(OI)(CI)RX", "/q"], token)
            .ConfigureAwait(false);
        steps.Add("opened " + publicFolder + " to the Users for reading (the public status)");
    }

    /// <summary>
    /// The auditing the detectors read (the doctor's audit-policy list, with failures where it needs them), and for the bait
    /// folder and share their file-system and share auditing.
    /// </summary>
    internal static async Task EnableAuditPolicyAsync(ICommandRunner runner, DecoySettings decoys, List<string> steps,
        CancellationToken token)
    {
        var auditpol = SupportFacts.WindowsProgram("auditpol.exe");
        foreach (var (guid, name, failures) in SensorDoctor.AuditSubcategories)
        {
            IReadOnlyList<string> arguments = failures
                ? ["/set", "/subcategory:" + guid, "/success:enable", "/failure:enable"]
                : ["/set", "/subcategory:" + guid, "/success:enable"];
            await RequireAsync(runner, auditpol, arguments, token).ConfigureAwait(false);
            steps.Add("audit policy: " + name + " on");
        }

        if (decoys.Files)
        {
            await RequireAsync(runner, auditpol, WindowsDecoys.EnableAuditArguments, token).ConfigureAwait(false);
            steps.Add("audit policy: file system access on (the bait files)");
        }

        if (decoys.Share is not null)
        {
            await RequireAsync(runner, auditpol, WindowsDecoys.EnableShareAuditArguments, token).ConfigureAwait(false);
            steps.Add("audit policy: file share access on (the bait share)");
        }
    }

    /// <summary>
    /// Creates each service, or sets an existing one to what it must be: its command line, automatic start, its account,
    /// its description and a restart after a failure, so a sensor that stops with an error comes back.
    /// </summary>
    internal static async Task RegisterServicesAsync(ICommandRunner runner, string program, string configPath,
        List<string> steps, CancellationToken token)
    {
        var sc = SupportFacts.WindowsProgram("sc.exe");
        foreach (var (name, displayName, account, command, description) in Services)
        {
            var query = await runner.RunAsync(sc, ["query", name], null!, token).ConfigureAwait(false);
            var exists = query.ExitCode != NoSuchService;
            var binPath = "\"" + program + "\" " + command + " --config \"" + configPath + "\"";
            await RequireAsync(runner, sc,
                [exists ? "config" : "create", name, "binPath=", binPath, "start=", "auto", "obj=", account,
                 "DisplayName=", displayName], token).ConfigureAwait(false);
            await RequireAsync(runner, sc, ["description", name, description], token).ConfigureAwait(false);
            if (account == SensorAccount)
            {
                await RequireAsync(runner, sc, ["sidtype", name, "unrestricted"], token).ConfigureAwait(false);
            }

            await RequireAsync(runner, sc,
                ["failure", name, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000"], token)
                .ConfigureAwait(false);
            // Recovery also after a stop with a non-zero exit code, which is how both services report a failure.
            await RequireAsync(runner, sc, ["failureflag", name, "1"], token).ConfigureAwait(false);
            steps.Add((exists ? "updated" : "created") + " the service " + name + " (" + account + ", automatic start)");
        }
    }

    /// <summary>Starts both services, the helper first; one that runs already is left running.</summary>
    internal static async Task StartServicesAsync(ICommandRunner runner, List<string> steps, CancellationToken token)
    {
        var sc = SupportFacts.WindowsProgram("sc.exe");
        foreach (var service in Services)
        {
            var result = await runner.RunAsync(sc, ["start", service.Name], null!, token).ConfigureAwait(false);
            if (result.ExitCode is not (0 or AlreadyRunning))
            {
                throw new IOException("sc.exe could not start " + service.Name + ": " + result.Describe());
            }

            steps.Add("started " + service.Name);
        }
    }

    /// <summary>Stops and deletes both services, those that exist, the sensor first.</summary>
    internal static async Task RemoveServicesAsync(ICommandRunner runner, List<string> steps, CancellationToken token)
    {
        var sc = SupportFacts.WindowsProgram("sc.exe");
        foreach (var service in Enumerable.Reverse(Services))
        {
            if (!await StopServiceAsync(runner, service.Name, token).ConfigureAwait(false))
            {
                steps.Add("no service " + service.Name);
                continue;
            }

            await RequireAsync(runner, sc, ["delete", service.Name], token).ConfigureAwait(false);
            steps.Add("removed the service " + service.Name);
        }
    }

    /// <summary>Stops a service and waits until it has; false when there is no such service.</summary>
    internal static async Task<bool> StopServiceAsync(ICommandRunner runner, string name, CancellationToken token)
    {
        var sc = SupportFacts.WindowsProgram("sc.exe");
        var query = await runner.RunAsync(sc, ["query", name], null!, token).ConfigureAwait(false);
        if (query.ExitCode == NoSuchService)
        {
            return false;
        }

        var stop = await runner.RunAsync(sc, ["stop", name], null!, token).ConfigureAwait(false);
        if (stop.ExitCode is not (0 or NotRunning))
        {
            throw new IOException("sc.exe could not stop " + name + ": " + stop.Describe());
        }

        if (OperatingSystem.IsWindows())
        {
            using var controller = new System.ServiceProcess.ServiceController(name);
            try
            {
                controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, StopWait);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new IOException("the service " + name + " did not stop within "
                    + StopWait.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds");
            }
        }

        return true;
    }

    /// <summary>Adds the sensor's account to Event Log Readers, so it reads the Security log, or takes it out again.</summary>
    internal static async Task EventLogReaderAsync(ICommandRunner runner, string group, bool add, List<string> steps,
        CancellationToken token)
    {
        var result = await runner.RunAsync(SupportFacts.WindowsProgram("net.exe"),
            ["localgroup", group, SensorAccount, add ? "/add" : "/delete"], null!, token).ConfigureAwait(false);
        var text = result.StandardOutput + result.StandardError;
        if (result.ExitCode == 0 || (add && text.Contains(AlreadyMember, StringComparison.Ordinal)))
        {
            steps.Add((add ? "added " + SensorAccount + " to " : "took " + SensorAccount + " out of ") + group);
        }
        else if (add)
        {
            throw new IOException("net.exe could not add " + SensorAccount + " to " + group + ": " + result.Describe());
        }
        else
        {
            // On the way out a membership that is gone already is no failure.
            steps.Add(SensorAccount + " not taken out of " + group + " (" + result.Describe() + ")");
        }
    }

    /// <summary>Removes every firewall rule LansaVio made: blocks, a quarantine and the isolation rules. A failure is noted.</summary>
    private static async Task RemoveRulesAsync(ICommandRunner runner, List<string> steps, CancellationToken token)
    {
        try
        {
            steps.Add(await new WindowsFirewallExecutor(runner).CleanupAsync(token).ConfigureAwait(false));
            steps.Add(await new WindowsQuarantineExecutor(runner).ReleaseAsync(token).ConfigureAwait(false));
            steps.Add("isolation: " + await new WindowsApplicationIsolation(runner)
                .ApplyAsync(ApplicationIsolationPolicy.Empty, token).ConfigureAwait(false));
        }
        catch (BlockExecutorException exception)
        {
            steps.Add("not every LansaVio firewall rule was removed (" + exception.Message
                + "): lansavio-agent response-cleanup removes the blocks");
        }
    }

    /// <summary>Copies the program's folder to its place under Program Files, unless it runs from there already.</summary>
    private static void CopyProgram(string programDirectory, List<string> steps)
    {
        var source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(source, programDirectory, StringComparison.OrdinalIgnoreCase))
        {
            steps.Add("the program runs from " + programDirectory + " already");
            return;
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(programDirectory, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }

        steps.Add("copied the program from " + source + " to " + programDirectory);
    }

    /// <summary>Registers the LansaVio event log with its source, where the findings this PC keeps are also written.</summary>
    [SupportedOSPlatform("windows")]
    private static void RegisterEventLog(List<string> steps)
    {
        var name = LocalFindingsLog.EventLogName;
        if (EventLog.SourceExists(name))
        {
            steps.Add("the " + name + " event log is registered already");
            return;
        }

        EventLog.CreateEventSource(new EventSourceCreationData(name, name));
        steps.Add("registered the " + name + " event log");
    }

    /// <summary>The bait folder, when the configuration has bait files: the service may write it, and every access is audited.</summary>
    [SupportedOSPlatform("windows")]
    private static void PrepareDecoys(DecoySettings decoys, List<string> steps)
    {
        if (!decoys.Files)
        {
            return;
        }

        var folder = decoys.Directory(true);
        WindowsDecoys.PrepareFolder(folder, new SecurityIdentifier(WindowsServiceSid.For(AgentService.Name)));
        steps.Add("prepared the bait folder " + folder);
    }

    /// <summary>
    /// An Aegis sensor found here is taken over: its services go, its folder under ProgramData moves to LansaVio's with
    /// the paths inside rewritten and its account's rights given to LansaVio's, and its program files are removed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void UpgradeFromAegis(ICommandRunner runner, string dataDirectory, List<string> steps, CancellationToken token)
    {
        var sc = SupportFacts.WindowsProgram("sc.exe");
        foreach (var old in new[] { AegisUpgrade.SensorService, AegisUpgrade.FirewallHelperService })
        {
            if (StopServiceAsync(runner, old, token).GetAwaiter().GetResult())
            {
                RequireAsync(runner, sc, ["delete", old], token).GetAwaiter().GetResult();
                steps.Add("removed the Aegis service " + old);
            }
        }

        var folder = AegisUpgrade.WindowsSensorFolder(Path.GetDirectoryName(dataDirectory)!);
        var upgrade = AegisUpgrade.MoveAndRewrite([folder], windows: true);
        steps.AddRange(upgrade.Steps);
        if (upgrade.FoundAegis)
        {
            var changed = AegisUpgrade.ReplaceAccount(folder.To,
                new SecurityIdentifier(WindowsServiceSid.For(AegisUpgrade.SensorService)),
                new SecurityIdentifier(WindowsServiceSid.For(AgentService.Name)));
            steps.Add("gave " + SensorAccount + " the rights of NT SERVICE\\" + AegisUpgrade.SensorService + " on "
                + changed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " entries under " + folder.To);
        }

        var oldProgram = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            AegisUpgrade.ProgramFolder);
        foreach (var file in AegisUpgrade.ProgramFiles.Select(name => Path.Combine(oldProgram, name)).Where(File.Exists))
        {
            File.Delete(file);
            steps.Add("removed the Aegis program file " + file);
        }

        if (Directory.Exists(oldProgram) && !Directory.EnumerateFileSystemEntries(oldProgram).Any())
        {
            Directory.Delete(oldProgram);
        }
    }

    /// <summary>Deletes a folder and what it holds; what cannot be deleted (the running program) is said.</summary>
    private static void RemoveFolder(string folder, List<string> steps)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        try
        {
            Directory.Delete(folder, recursive: true);
            steps.Add("removed " + folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            steps.Add(folder + " was not removed whole (" + exception.Message + "); delete it once nothing runs from it");
        }
    }

    /// <summary>Runs one program and throws with what it printed when it does not exit with zero.</summary>
    private static async Task RequireAsync(ICommandRunner runner, string program, IReadOnlyList<string> arguments,
        CancellationToken token)
    {
        var result = await runner.RunAsync(program, arguments, null!, token).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new IOException(Path.GetFileName(program) + " " + string.Join(' ', arguments.Take(2)) + " failed: "
                + result.Describe());
        }
    }

    private static void RequireAdministrator(string command)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            throw new UnauthorizedAccessException(command + " must run from an elevated (administrator) prompt");
        }
    }

    private static string DataDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);

    /// <summary>The Event Log Readers group's name in this Windows' language.</summary>
    [SupportedOSPlatform("windows")]
    private static string EventLogReadersName()
    {
        var name = new SecurityIdentifier(EventLogReadersSid).Translate(typeof(NTAccount)).Value;
        // "BUILTIN\Event Log Readers": net.exe takes the group's own name.
        return name[(name.IndexOf('\\', StringComparison.Ordinal) + 1)..];
    }
}

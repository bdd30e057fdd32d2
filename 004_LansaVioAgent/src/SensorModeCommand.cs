using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LansaVio.Agent;

/// <summary>
/// <c>mode status|active|monitor|off</c> — switches the sensor between reporting only and
/// reporting and blocking, by setting <c>response.enabled</c> in the configuration and
/// restarting the sensor so the flag is re-read.
///
/// <c>off</c> goes further: it stops the sensor and removes every block, so traffic flows
/// again.
/// </summary>
public static class SensorModeCommand
{
    private const string Active = "active";
    private const string Monitor = "monitor";
    private const string Off = "off";

    /// <summary>
    /// `mode status` reports; `mode active|monitor` sets <c>response.enabled</c>, and
    /// <c>off</c> stops the sensor and removes its blocks. Writing needs elevation and takes
    /// effect by restarting the sensor so the flag is re-read; reporting needs no elevation at
    /// all, and neither does the refusal of a wrong mode name — it is checked before
    /// privilege, so a typo is a fix-the-typo message rather than an elevation message.
    /// <para>
    /// <paramref name="cleanup"/> removes the blocks <c>off</c> drops (by default through the
    /// platform firewall executor); it is injectable so the path that flips the sensor is
    /// exercisable without a firewall underneath the test.
    /// </para>
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        TextWriter output,
        ISensorServices? services = null,
        Func<CancellationToken, Task<string>>? cleanup = null,
        bool? elevated = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        // The second argument is the mode; with none it is empty and falls through to the refusal
        // of a wrong mode name rather than to status.
        var choice = args.Length > 1 ? args[1] : string.Empty;
        string? configPath = null;
        for (var i = 2; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length)
            {
                configPath = args[++i];
                continue;
            }

            throw new ArgumentException($"unknown argument for mode: {args[i]}");
        }

        var layout = SensorLayout.Resolve(configPath);
        services ??= SensorServices.ForThisSystem();
        if (choice == "status")
        {
            // The label combines whether the service runs with the mode the running sensor
            // reported, which can differ from what the configuration asks for.
            var label = Core.Status.ProtectionMode.Describe(services.SensorRunning(), ReadPublicBlocking(layout.StateDirectory));
            await output.WriteLineAsync(JsonSerializer.Serialize(new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["mode"] = label,
                ["sensor_running"] = services.SensorRunning(),
            })).ConfigureAwait(false);
            return 0;
        }

        // This check comes before the elevation check, so a misspelt mode is refused even for an
        // unelevated account.
        if (choice != Active && choice != Monitor && choice != Off)
        {
            throw new ArgumentException("mode takes status, active, monitor or off");
        }

        // A test can pass elevated to decide privilege; otherwise the process's own privilege
        // decides.
        if (!(elevated ?? Environment.IsPrivilegedProcess))
        {
            throw new UnauthorizedAccessException("changing the mode needs an administrator (Windows) or root (Linux)");
        }

        cleanup ??= RemoveEveryBlockAsync;

        // off lets go of the host until mode active|monitor is run again: stop the sensor,
        // remove every block it added, then stop the helper.
        if (choice == Off)
        {
            // The sensor is stopped before the blocks are removed, so a running sensor cannot add
            // a block back after cleanup.
            services.StopSensor(ServiceWait);
            var result = await cleanup(CancellationToken.None).ConfigureAwait(false);
            // The helper stops last because on Windows removing blocks goes through it.
            services.StopHelper(ServiceWait);
            await output.WriteLineAsync(
                "mode: off. The sensor is stopped (no monitoring, no blocking) and " + result + ". Run mode active or mode monitor to start it again; it also starts with the PC.")
                .ConfigureAwait(false);
            return 0;
        }

        // Only "active" enables blocking; "monitor" writes enabled false.
        var enabled = choice == Active;
        // The configuration is written before any restart, because the sensor only reads the flag
        // at start-up.
        var rewrote = WriteBlocking(layout.ConfigPath, enabled);

        // mode active removes a stop file first: a sensor held back by it would not enforce,
        // leaving "mode active" reported with nothing actually blocking.
        if (enabled && (File.Exists(layout.StopFile) || Directory.Exists(layout.StopFile)))
        {
            // The stop file may have been created as a directory, so both shapes are removed.
            if (Directory.Exists(layout.StopFile)) Directory.Delete(layout.StopFile, true);
            else File.Delete(layout.StopFile);
            // Removing the stop file forces a restart even when the configuration was already
            // active.
            rewrote = true;
        }

        // the helper comes up before the sensor is restarted
        services.StartHelper(ServiceWait);
        // a sensor that is not running is started even when nothing was rewritten
        if (rewrote || !services.SensorRunning()) services.RestartSensor(ServiceWait);
        await output.WriteLineAsync(enabled
            ? "mode: active. Blocking is on and enforcing; mode monitor turns it off again."
            : "mode: monitor. Findings are reported only; nothing is blocked and LansaVio's blocks are removed.").ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Sets <c>response.enabled</c> in a configuration document, leaving everything else alone.
    /// Turning blocking on also turns dry_run off, so active never reports "would have been"
    /// blocks; turning it off leaves dry_run as it is.
    /// </summary>
    public static string WithBlocking(string json, bool enabled)
    {
        // A depth limit of 16 bounds how deeply nested a configuration is parsed; anything other
        // than a top-level object is refused.
        var node = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 16 })
                   as JsonObject ?? throw new ArgumentException("the configuration is not a JSON object");
        var response = node["response"] as JsonObject;
        if (response is null)
        {
            // A response key holding a non-object value is refused rather than overwritten, so no
            // unrelated setting is silently lost.
            if (node["response"] is not null) throw new ArgumentException("response must be an object");
            response = new JsonObject();
            node["response"] = response;
        }

        response["enabled"] = enabled;
        // With dry_run left true, an active sensor would only log what it would have blocked.
        if (enabled) response["dry_run"] = false;
        // The document is rewritten indented with a trailing newline, so formatting may change
        // even though only response changes in value.
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine;
    }

    /// <summary>
    /// Writes the change only when it changes something, after loading it from a temporary file
    /// the way the sensor would — so a document the sensor would reject is refused here. The
    /// previous file is kept beside it as <c>.before-mode</c>.
    /// </summary>
    /// <returns>False when the value was already what was asked for (nothing written).</returns>
    public static bool WriteBlocking(string configPath, bool enabled)
    {
        var text = File.ReadAllText(configPath);
        var rewritten = WithBlocking(text, enabled);
        using (var before = JsonDocument.Parse(text))
        using (var after = JsonDocument.Parse(rewritten))
        {
            // The comparison is by JSON value, not text, so a file differing only in layout is
            // left untouched and counts as unchanged.
            if (JsonElement.DeepEquals(before.RootElement, after.RootElement)) return false;
        }

        // The probe sits in the configuration's own directory so it loads with the same relative
        // paths and permissions as the real file.
        var probe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath))!,
            ".agent-mode-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            File.WriteAllText(probe, rewritten);
            // Load throws on a document the sensor would reject, and the real file is then never
            // touched.
            AgentConfiguration.Load(probe);
        }
        finally
        {
            // The probe is removed whether or not loading succeeded.
            File.Delete(probe);
        }

        // The backup is overwritten on each change, so it holds only the state before the latest
        // mode switch.
        File.Copy(configPath, configPath + ".before-mode", true);
        File.WriteAllText(configPath, rewritten);
        return true;
    }

    /// <summary>
    /// The response mode from the sensor's public status — <c>active</c>, <c>dry_run</c> or
    /// <c>monitor</c> — or null when there is no readable, well-formed status. The status reports
    /// the mode the running sensor actually chose, so it is the ground truth for "is this host
    /// currently blocking", where the configuration file is only a request.
    /// </summary>
    public static string? ReadPublicBlocking(string stateDirectory)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(SensorLoop.PublicStatusPath(stateDirectory)));
            var root = document.RootElement;
            // Only a string "blocking" member counts; a missing or differently typed value is
            // treated as no status.
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("blocking", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // an unreadable or malformed status is the same as no status — the caller falls back
            // to reporting on whether the sensor is running at all
            return null;
        }
    }

    /// <summary>Removes every LansaVio block on this host, returning what it removed.</summary>
    private static async Task<string> RemoveEveryBlockAsync(CancellationToken token)
    {
        // Windows removes blocks through the firewall executor, other systems through nftables.
        Core.Response.IBlockExecutor executor = OperatingSystem.IsWindows()
            ? new Core.Response.WindowsFirewallExecutor(Core.Response.ProcessCommandRunner.Default, null, null)
            : new Core.Response.NftablesExecutor(
                Core.Response.ProcessCommandRunner.Default,
                Core.Response.NftablesExecutor.LocateProgram());
        // The cast assumes both executors also implement cleanup; one that did not would throw
        // here.
        return await ((Core.Response.IBlockExecutorFeatures)executor).CleanupAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Ninety seconds bounds each service start, stop and restart wait; on Linux it is also the
    /// systemctl run limit.
    /// </summary>
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(90);

    /// <summary>The mode lines of the help text.</summary>
    public static readonly string[] Usage =
    [
        "       lansavio-agent mode status   (any account: active, dry_run, monitor, stop_file or off, as JSON)",
        "       lansavio-agent mode active|monitor|off [--config <file>]   (elevated: block, report only, or stop LansaVio)",
    ];
}

/// <summary>
/// Restarting and stopping the sensor's own service, injectable so the mode command is
/// exercisable off a host with the service installed.
/// </summary>
public interface ISensorServices
{
    /// <summary>Whether the sensor is running right now.</summary>
    bool SensorRunning();

    /// <summary>Restarts the sensor (so the flag is re-read at its start-up).</summary>
    void RestartSensor(TimeSpan wait);

    /// <summary>Stops the sensor so a mode left as <c>off</c> has nothing firewalling the host.</summary>
    void StopSensor(TimeSpan wait);

    /// <summary>Brings up the firewall helper (the Windows helper service).</summary>
    void StartHelper(TimeSpan wait);

    /// <summary>Stops the firewall helper.</summary>
    void StopHelper(TimeSpan wait);
}

/// <summary>The service manager of the platform the agent is running on.</summary>
public static class SensorServices
{
    /// <summary>The sensor service and its firewall helper on Windows; the system unit on Linux.</summary>
    public static ISensorServices ForThisSystem()
        => OperatingSystem.IsWindows() ? new WindowsSensorServices() : new LinuxSensorServices();
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsSensorServices : ISensorServices
{
    public bool SensorRunning()
    {
        using var service = new ServiceController("LansaVio");
        return service.Status == ServiceControllerStatus.Running;
    }

    public void RestartSensor(TimeSpan wait)
    {
        Stop("LansaVio", wait);
        Start("LansaVio", wait);
    }

    public void StopSensor(TimeSpan wait) => Stop("LansaVio", wait);

    public void StartHelper(TimeSpan wait) => Start("LansaVioFirewall", wait);

    public void StopHelper(TimeSpan wait) => Stop("LansaVioFirewall", wait);

    private static void Start(string name, TimeSpan wait)
    {
        using var service = new ServiceController(name);
        // A service that is already starting is only waited on, since starting it again would
        // throw.
        if (service.Status == ServiceControllerStatus.Running) return;
        if (service.Status != ServiceControllerStatus.StartPending) service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, wait);
    }

    private static void Stop(string name, TimeSpan wait)
    {
        using var service = new ServiceController(name);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        // Likewise a service already stopping is only waited on.
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, wait);
    }
}

internal sealed class LinuxSensorServices : ISensorServices
{
    public bool SensorRunning()
        => Systemctl(TimeSpan.FromSeconds(10), "is-active", "--quiet", "lansavio-sensor") == 0;

    public void RestartSensor(TimeSpan wait) => Require(Systemctl(wait, "restart", "lansavio-sensor"), "restart");

    public void StopSensor(TimeSpan wait) => Require(Systemctl(wait, "stop", "lansavio-sensor"), "stop");

    public void StartHelper(TimeSpan wait)
    {
        // nftables needs no helper service
    }

    public void StopHelper(TimeSpan wait)
    {
        // nftables needs no helper service
    }

    private static void Require(int exitCode, string action)
    {
        // A non-zero systemctl exit becomes an exception, so the mode command never reports
        // success after a failed stop or restart.
        if (exitCode != 0) throw new IOException($"systemctl {action} lansavio-sensor failed (exit {exitCode})");
    }

    private static int Systemctl(TimeSpan wait, params string[] arguments)
        => new Core.Response.ProcessCommandRunner(wait)
            .RunAsync("systemctl", arguments, null, CancellationToken.None).GetAwaiter().GetResult().ExitCode;
}

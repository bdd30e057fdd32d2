using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LansaVio.Core.Response;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// The helper that the sensor service asks to touch the firewall.
///
/// It listens on a named pipe whose ACL admits only `LocalSystem`, local
/// Administrators and the sensor service, reads one request line per
/// connection and answers it.  Every request that changes the network or
/// freezes a process re-reads the configuration first, so the STOP file and
/// the enabled / dry-run switches are honoured at the time of the request.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FirewallHelperServer
{
    public const string PipeName = "lansavio-firewall";

    /// <summary>
    /// How long a connection may take to finish sending its request.
    /// </summary>
    public static readonly TimeSpan DefaultReadLimit = TimeSpan.FromSeconds(5);

    /// <summary>The longest request line the helper accepts.</summary>
    private const int MaxRequestBytes = 512;

    private readonly string configurationPath;
    private readonly AgentLog log;
    private readonly IBlockExecutor executor;
    private readonly HashSet<string> applied = new(StringComparer.Ordinal);
    private readonly string pipeName;
    private readonly PipeSecurity security;
    private readonly Func<IReadOnlyCollection<string>> localAddresses;
    private readonly TimeSpan readLimit;
    private readonly TaskCompletionSource listening =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IQuarantineExecutor quarantine =
        new WindowsQuarantineExecutor(ProcessCommandRunner.Default, null);
    private readonly ApplicationIsolationService? isolation;
    private readonly ISessionControl? sessions;

    private ResponseSettings? settings;
    private DateTime configurationWritten = DateTime.MinValue;
    private KernelHost? kernel;
    private string? stopFile;

    public long Answered { get; private set; }
    public long Refused { get; private set; }

    /// <summary>
    /// Who may use the pipe and nobody else: `LocalSystem` owns the pipe and
    /// may use it, `BUILTIN\Administrators` may read and write, and so may the
    /// sensor service when it is named.  `null` means nobody else was named or
    /// the name would not resolve.
    /// </summary>
    public static PipeSecurity DefaultSecurity(SecurityIdentifier? sensorService)
    {
        // The DACL lists only allow entries; anyone not named here gets no access.
        var result = new PipeSecurity();
        // Ownership is LocalSystem, not the creator, so the DACL below is the
        // whole policy.
        var owner = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        result.SetOwner(owner);
        result.AddAccessRule(new PipeAccessRule(
            owner, PipeAccessRights.FullControl, AccessControlType.Allow));
        result.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        if (sensorService is not null)
        {
            result.AddAccessRule(new PipeAccessRule(
                sensorService, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }
        return result;
    }

    /// <summary>
    /// The SID of <c>NT SERVICE\LansaVio</c>, or null when it does not
    /// resolve, where the right answer is to not grant anything.
    /// </summary>
    public static SecurityIdentifier? SensorServiceSid()
    {
        try
        {
            return (SecurityIdentifier?)new NTAccount("NT SERVICE\\LansaVio")
                .Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException) { return null; }
    }

    /// <param name="readLimit">
    /// How long a connection may take to send its request;
    /// <see cref="DefaultReadLimit"/> otherwise.
    /// </param>
    /// <param name="isolation">
    /// The application isolation backend, or null.  Without it the helper
    /// answers <c>isolate</c> and <c>isolation-status</c> with a refusal.
    /// </param>
    public FirewallHelperServer(
        string configurationPath, AgentLog log, IBlockExecutor executor,
        string? pipeName = null, PipeSecurity? security = null,
        Func<IReadOnlyCollection<string>>? localAddresses = null,
        TimeSpan? readLimit = null, ApplicationIsolationService? isolation = null,
        ISessionControl? sessions = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(configurationPath);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(executor);

        this.configurationPath = configurationPath;
        this.log = log;
        this.executor = executor;
        this.pipeName = pipeName ?? PipeName;
        // The sensor service SID is resolved once, when the helper is built; a service created
        // later is not admitted until the helper is restarted.
        this.security = security ?? DefaultSecurity(SensorServiceSid());
        // The default enumerates this computer at the time of the request, not
        // once at startup.
        this.localAddresses = localAddresses ?? HostAddresses.Local;
        this.readLimit = readLimit ?? DefaultReadLimit;
        this.isolation = isolation;
        this.sessions = sessions;
    }

    /// <summary>
    /// Completed once the pipe is open — the point after which a client
    /// may connect.
    /// </summary>
    public Task Listening => listening.Task;

    /// <summary>
    /// The pipe, answering until cancelled, one connection at a time.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        NamedPipeServerStream pipe;
        try
        {
            // A failure to open is passed to Listening as well as rethrown, so a caller waiting
            // for the pipe does not hang.
            pipe = Open();
        }
        catch (Exception ex)
        {
            listening.TrySetException(ex);
            throw;
        }
        listening.TrySetResult();

        log.Write($"firewall helper listening on \\\\.\\pipe\\{pipeName}");

        // Isolation is applied once at start before the first client is served; its failure is
        // logged and does not stop the helper.
        if (isolation is not null)
        {
            try
            {
                var reply = await isolation.ApplyAsync(token).ConfigureAwait(false);
                log.Write($"isolation at start: {reply.Detail}");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !token.IsCancellationRequested)
            {
                log.Write($"isolation at start failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException)
                {
                    // The instance died before anyone connected; open a new one.
                    log.Write($"the pipe could not take a client ({ex.GetType().Name}: " +
                              $"{ex.Message}); opening it anew");
                    pipe.Dispose();
                    // The pipe allows a single instance opened with FirstPipeInstance, so the dead
                    // one has to be disposed before it can be opened again; if reopening throws,
                    // the loop ends and the helper stops.
                    pipe = Open();
                    continue;
                }

                try
                {
                    await ServeOneAsync(pipe, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (
                    ex is IOException or OperationCanceledException or ObjectDisposedException
                       or InvalidOperationException)
                {
                    // One client vanishing mid-line must not take the helper
                    // down.
                }
                // A request that failed for any other reason must not end the
                // helper either; OutOfMemory is left to fail the process.
                catch (Exception ex) when (ex is not OutOfMemoryException && !token.IsCancellationRequested)
                {
                    log.Write($"a request failed ({ex.GetType().Name}: {ex.Message}); serving the next one");
                }
                finally
                {
                    // Disconnecting after every request, whether it succeeded or not, frees the
                    // single instance for the next client.
                    Reset(pipe);
                }
            }
        }
        finally
        {
            pipe.Dispose();
        }

        log.Write($"firewall helper stopped after {Answered} requests");
    }

    /// <summary>
    /// The one way this process opens the pipe, with the security descriptor
    /// from <see cref="DefaultSecurity"/> applied at creation.
    /// </summary>
    NamedPipeServerStream Open() => NamedPipeServerStreamAcl.Create(
        pipeName, PipeDirection.InOut,
        maxNumberOfServerInstances: 1,
        transmissionMode: PipeTransmissionMode.Byte,
        options: PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
        inBufferSize: 4096, outBufferSize: MaxRequestBytes + 1,
        pipeSecurity: security);

    /// <summary>
    /// Completes the server side of one message before the next connection.
    /// </summary>
    static void Reset(NamedPipeServerStream pipe)
    {
        // Disconnect fails when the client has already gone or the pipe never connected; either
        // way the instance can still wait for a new client.
        try
        {
            pipe.Disconnect();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
        }
    }

    public async Task<FirewallHelperReply> AnswerAsync(
        FirewallHelperRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Every parsed request is counted, including unknown ones, refusals and failures.
        Answered++;
        try
        {
            switch (request.Op)
            {
                case "ping":
                    return new(true, $"LansaVio firewall helper {Program.Version}, " +
                                     $"{applied.Count} blocks applied since it started");

                case "isolate":
                {
                    if (isolation is null)
                    {
                        return new(false, "application isolation is not available in this helper");
                    }
                    return await isolation.ApplyAsync(token).ConfigureAwait(false);
                }

                case "isolation-status":
                {
                    if (isolation is null)
                    {
                        return new(false, "application isolation is not available in this helper");
                    }
                    return await isolation.StatusAsync(token).ConfigureAwait(false);
                }

                case "sessions":
                {
                    if (sessions is null)
                    {
                        return new(false, "reading sessions is not available in this helper");
                    }
                    // No configuration read for this one: answering which
                    // sessions exist decides nothing.
                    try
                    {
                        var live = sessions.Sessions();
                        // With no Pid the reply has no caller session; otherwise the caller's
                        // session is looked up from that process.
                        int? caller = request.Pid is null
                            ? null
                            : sessions.SessionOf(long.Parse(
                                request.Pid,
                                System.Globalization.CultureInfo.InvariantCulture));
                        return new(true, FirewallHelperSessions.ToDetail(live, caller));
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        return new(false, "the signed-in sessions cannot be read: " + ex.Message);
                    }
                }

                case "signoff":
                {
                    if (sessions is null)
                    {
                        return new(false, "signing off sessions is not available in this helper");
                    }
                    Reload();
                    // The STOP file counts when it exists as either a file or a directory; with no
                    // stop path known nothing is stopped and the policy decides from settings
                    // alone.
                    var stop = stopFile is not null
                               && (File.Exists(stopFile) || Directory.Exists(stopFile));
                    // Session and Address are assumed present and well formed for sign-off; when
                    // they are not, the parse throws and RunAsync logs the failed request and
                    // serves the next.
                    var session = int.Parse(request.Session!,
                        System.Globalization.CultureInfo.InvariantCulture);

                    IReadOnlyList<UserSession> live;
                    try
                    {
                        live = sessions.Sessions();
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        return new(false,
                            "the signed-in sessions cannot be read: " + ex.GetType().Name);
                    }

                    var refusal = FirewallHelperPolicy.SignOffRefusal(
                        settings, stop, session,
                        System.Net.IPAddress.Parse(request.Address!),
                        live, localAddresses());
                    if (refusal is not null)
                    {
                        Refused++;
                        log.Write($"refused sign-off of session {session}: {refusal}");
                        return new(false, "the firewall helper refused: " + refusal);
                    }
                    try
                    {
                        var detail = await sessions.SignOffAsync(session, token)
                            .ConfigureAwait(false);
                        return Done(request, detail);
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        log.Write($"sign-off of session {session} failed: {ex.Message}");
                        return new(false, "sign-off failed: " + ex.Message);
                    }
                }

                case "quarantine":
                {
                    Reload();

                    // Refused unless blocking and quarantine are enabled, this
                    // is not a dry run and the STOP file is absent.
                    var stopped = stopFile is not null
                                  && (File.Exists(stopFile) || Directory.Exists(stopFile));
                    // The checks run in this order, so the first failing reason is the one
                    // reported; a missing configuration comes before every switch.
                    var refusal = settings is null
                        ? "the configuration cannot be read"
                        : !settings.Enabled
                            ? "blocking is turned off"
                            : settings.DryRun
                                ? "blocking is a dry run"
                                : stopped
                                    ? "the STOP file is present"
                                    : !settings.Quarantine.Enabled
                                        ? "response.quarantine is not enabled"
                                        : null;
                    if (refusal is not null)
                    {
                        Refused++;
                        log.Write($"refused quarantine: {refusal}");
                        return new(false, "the firewall helper refused: " + refusal);
                    }

                    // Address holds a comma-separated list of addresses kept reachable during
                    // quarantine; a malformed entry throws FormatException out of AnswerAsync.
                    var allowed = request.Address!.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(System.Net.IPAddress.Parse).ToList();
                    var done = await quarantine.QuarantineAsync(allowed, token).ConfigureAwait(false);
                    return Done(request, done);
                }

                case "kernel":
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        return new(false, "kernel telemetry through the helper is for Windows");
                    }
                    // The kernel host is created on first use and kept for later polls.
                    kernel ??= new KernelHost();
                    return new(true, kernel.Poll());
                }

                // Release, unblock and cleanup only undo actions, so they run without reading the
                // configuration or checking the STOP file.
                case "release":
                {
                    var done = await quarantine.ReleaseAsync(token).ConfigureAwait(false);
                    return Done(request, done);
                }

                case "suspend":
                case "resume":
                {
                    var pid = int.Parse(request.Pid!,
                        System.Globalization.CultureInfo.InvariantCulture);

                    // Only suspend is checked against the settings, the STOP file and the
                    // freezer's own refusal; resume always goes ahead so a frozen process can be
                    // let go even when blocking is off.
                    if (request.Op == "suspend")
                    {
                        Reload();
                        var stopped = stopFile is not null
                                      && (File.Exists(stopFile) || Directory.Exists(stopFile));
                        // When the image path cannot be read it stays null and
                        // ProcessFreezer.Refusal decides what an unknown image means.
                        string? suspendedImage = null;
                        try
                        {
                            if (OperatingSystem.IsWindows())
                            {
                                suspendedImage = ProcessImage.Path(pid);
                            }
                            else
                            {
                                using var process = Process.GetProcessById(pid);
                                suspendedImage = process.MainModule?.FileName;
                            }
                        }
                        catch (Exception ex) when (
                            ex is ArgumentException or InvalidOperationException
                               or System.ComponentModel.Win32Exception or NotSupportedException)
                        {
                        }

                        var refusal = settings is null
                            ? "the configuration cannot be read"
                            : !settings.Enabled || settings.DryRun || stopped
                                ? "blocking is off, a dry run, or stopped"
                                : !settings.FreezeProcesses
                                    ? "response.freeze_processes is not enabled"
                                    : LansaVio.Core.Response.ProcessFreezer.Refusal(
                                        pid, suspendedImage,
                                        OperatingSystem.IsWindows()
                                            ? LansaVio.Platform.Windows.AuthenticodeSignature.IsMicrosoft
                                            : null);
                        if (refusal is not null)
                        {
                            Refused++;
                            log.Write($"refused to freeze process {pid}: {refusal}");
                            return new(false, "the firewall helper refused: " + refusal);
                        }
                    }

                    try
                    {
                        var done = request.Op == "suspend"
                            ? LansaVio.Core.Response.ProcessFreezer.Suspend(pid)
                            : LansaVio.Core.Response.ProcessFreezer.Resume(pid);
                        return Done(request, done);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return new(false, ex.Message);
                    }
                }

                case "unblock":
                {
                    var done = await executor.UnblockAsync(request.Address!, token).ConfigureAwait(false);
                    // Removal happens even when the executor reported nothing to remove; the set
                    // is keyed by the address string exactly as the client sent it, compared
                    // ordinally.
                    applied.Remove(request.Address!);
                    return Done(request, done);
                }

                case "cleanup":
                {
                    var cleanup = executor is IBlockExecutorFeatures features
                        ? await features.CleanupAsync(token).ConfigureAwait(false)
                        : "nothing to clean";
                    // Forgetting every applied address frees the whole cap, however the executor's
                    // cleanup went.
                    applied.Clear();
                    return Done(request, cleanup);
                }

                // The policy check, not the executor, enforces the cap on blocks; it is measured
                // against applied, the addresses this instance has blocked since it started.
                case "block":
                {
                    Reload();

                    var address = System.Net.IPAddress.Parse(request.Address!);
                    var stopped = stopFile is not null
                                  && (File.Exists(stopFile) || Directory.Exists(stopFile));
                    var refusal = FirewallHelperPolicy.Refusal(
                        settings, stopped, address, localAddresses(),
                        // A repeat block of an address already applied adds no
                        // rule, so it does not count against the cap.
                        applied.Contains(request.Address!) ? 0 : applied.Count);
                    if (refusal is not null)
                    {
                        Refused++;
                        log.Write($"refused block {request.Address}: {refusal}");
                        return new(false, "the firewall helper refused: " + refusal);
                    }

                    var done = await executor.BlockAsync(
                        new BlockRequest(request.Address!,
                                         "requested by the LansaVio sensor", TimeSpan.Zero,
                                         request.Direction),
                        token).ConfigureAwait(false);
                    // The address is recorded only after BlockAsync returns; when it throws
                    // BlockExecutorException nothing is added, and the failure is answered by the
                    // outer catch.
                    applied.Add(request.Address!);
                    return Done(request, done);
                }

                default:
                    return new(false, "unknown request");
            }
        }
        catch (BlockExecutorException ex)
        {
            log.Write($"{request.Op} {request.Address} failed: {ex.Message}");
            return new(false, ex.Message);
        }
    }

    FirewallHelperReply Done(FirewallHelperRequest request, string detail)
    {
        log.Write($"{request.Op}" +
                  (request.Session is null ? "" : $" session {request.Session}") +
                  (request.Address is null ? "" : $" {request.Address}") +
                  (request.Direction is null ? "" : $" {request.Direction}") +
                  $": {detail}");
        return new(true, detail);
    }

    /// <summary>
    /// Reads one request line within the read limit, answers it and writes
    /// the reply back.  A line longer than <see cref="MaxRequestBytes"/> or one
    /// that does not parse is refused.
    /// </summary>
    async Task ServeOneAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(readLimit);

        // One byte beyond the limit lets a line with no newline within MaxRequestBytes be told
        // apart from one that ends exactly at the limit; the reply buffer is sized the same way in
        // Open.
        var buffer = new byte[MaxRequestBytes + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await pipe.ReadAsync(buffer.AsMemory(length), limit.Token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            length += read;
            // The whole filled part is scanned on each read, so a newline is found even when it
            // arrived in an earlier chunk; anything after the first newline is ignored.
            if (Array.IndexOf(buffer, (byte)'\n', 0, length) >= 0)
            {
                break;
            }
        }

        // A client that connects and closes without sending anything gets no reply and is not
        // counted in Answered.
        if (length == 0)
        {
            return;
        }

        FirewallHelperReply reply;
        var end = Array.IndexOf(buffer, (byte)'\n', 0, length);
        // Only a line with no newline in the first 513 bytes is too long; a newline found anywhere
        // in the buffer means the request ends there, so the parsed span is at most 513 bytes
        // including the newline.
        if (end < 0 && length > MaxRequestBytes)
        {
            reply = new(false, $"the request is longer than {MaxRequestBytes} bytes");
        }
        else
        {
            FirewallHelperRequest request;
            try
            {
                // When no newline arrived, because the client closed early, the bytes read so far
                // are parsed as the whole request.
                request = FirewallHelperRequest.Parse(buffer.AsSpan(0, end < 0 ? length : end + 1));
            }
            catch (FormatException ex)
            {
                reply = new(false, "refused: " + ex.Message);
                log.Write("refused a malformed request: " + ex.Message);
                // A malformed request is answered here and returns early, so it never reaches
                // AnswerAsync and is not counted in Answered or Refused.
                await WriteAsync(pipe, reply, token).ConfigureAwait(false);
                return;
            }
            reply = await AnswerAsync(request, token).ConfigureAwait(false);
        }

        await WriteAsync(pipe, reply, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the reply line and waits until the client has read it.
    /// </summary>
    static async Task WriteAsync(
        NamedPipeServerStream pipe, FirewallHelperReply reply, CancellationToken token)
    {
        await pipe.WriteAsync(reply.ToLine(), token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
        // The pipe is disconnected in Reset right after this returns; waiting for drain keeps the
        // reply from being discarded before the client reads it.
        pipe.WaitForPipeDrain();
    }

    /// <summary>
    /// Re-reads the configuration when it has changed, so the STOP file and
    /// the enabled / dry-run switches mean now rather than as of whatever
    /// the helper started with.
    /// </summary>
    void Reload()
    {
        DateTime lastWrite;
        try
        {
            lastWrite = File.GetLastWriteTimeUtc(configurationPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable write time counts as no configuration, and every request that checks
            // settings is refused until it can be read again.
            settings = null;
            return;
        }

        // The file is loaded again only when its write time moves or the last load failed;
        // settings being null forces a retry, so one failed read does not leave the helper
        // refusing after the file is fixed.
        if (lastWrite == configurationWritten && settings is not null)
        {
            return;
        }

        // The time is recorded before loading, so a load that throws still leaves settings null
        // and the next request tries again.
        configurationWritten = lastWrite;
        try
        {
            var configuration = AgentConfiguration.Load(configurationPath);
            settings = configuration.Response;
            // Without a configured stop file, the default is response/STOP under the state
            // directory; when settings is null the default is used too.
            stopFile = settings?.StopFile
                       ?? Path.Combine(configuration.StateDirectory, "response", "STOP");
        }
        // A configuration that cannot be read fails the request, not the
        // helper: with no settings nothing is blocked.
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            settings = null;
            log.Write("the configuration cannot be read, so nothing is blocked: " + ex.GetType().Name);
        }
    }
}

/*
 * Runs a firewall helper as a Windows service and lets the agent talk to it over a named pipe. The
 * service runs the server's loop on a background task and cancels it on stop or shutdown. If the
 * loop faults without a requested cancellation, the service logs the fault, sets exit code 1 and
 * stops itself. The client turns each operation into one request line, connects within a time
 * limit, checks the pipe's owner against a trusted set before writing anything, then reads up to
 * the first newline and parses one reply. Timeouts, access errors, bad replies and broken links
 * are turned into BlockExecutorException.
 */
namespace LansaVio.Agent;

using System.Globalization;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;

using LansaVio.Core.Response;

/// <summary>
/// The firewall helper as a Windows service: it runs the helper's pipe server
/// until the service is stopped, and stops the service if the server fails.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class FirewallHelperService : ServiceBase
{
    public const string Name = "LansaVioFirewall";

    private readonly FirewallHelperServer server;
    private readonly AgentLog log;
    /// <summary>
    /// Created in OnStart, cancelled in OnStop and disposed in Dispose, so OnStart must run before
    /// OnStop has anything to cancel.
    /// </summary>
    private CancellationTokenSource? stopping;
    /// <summary>
    /// The server loop's task, which OnStop waits on for up to ten seconds.
    /// </summary>
    private Task? run;

    public FirewallHelperService(FirewallHelperServer server, AgentLog log)
    {
        this.server = server;
        this.log = log;
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
        // With AutoLog off, ServiceBase writes no start or stop entries of its own; the only
        // record is what goes through the AgentLog.
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        stopping = new CancellationTokenSource();
        CancellationToken token = stopping.Token;
        // Passing the token to Task.Run as well means a stop that arrives before the task starts
        // cancels it without running the server.
        run = Task.Run(() => server.RunAsync(token), token);
        // Only a fault that happens while no stop was requested is handled, so errors raised while
        // the loop unwinds after OnStop are ignored here.
        run.ContinueWith(task =>
        {
            if (task.IsFaulted && !token.IsCancellationRequested)
            {
                Exception? fault = task.Exception?.GetBaseException();
                log.Write("firewall helper failed: "
                    + fault?.GetType().Name + ": " + fault?.Message);
                // Setting ExitCode before Stop lets the service control manager see the stop as a
                // failure; Stop in turn runs OnStop, which cancels and waits.
                ExitCode = 1;
                Stop();
            }
        }, TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        // Cancelling first lets the server loop unwind; Wait then gives it at most ten seconds,
        // after which OnStop returns even if the loop is still running.
        stopping?.Cancel();
        try
        {
            run?.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
            // The server's own failure has already been logged.
        }
    }

    protected override void OnShutdown()
    {
        // A system shutdown takes the same cancel-and-wait path as a normal stop.
        OnStop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            stopping?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// The agent's side of the firewall helper: one request line over the
/// helper's named pipe, one reply line back.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FirewallHelperClient : IBlockExecutor, IBlockExecutorFeatures
{
    /// <summary>How long to wait for the helper's pipe to accept a connection.</summary>
    public static readonly TimeSpan ConnectLimit = TimeSpan.FromSeconds(5);

    /// <summary>The longer connection wait for the session requests.</summary>
    public static readonly TimeSpan SessionLockConnectLimit = TimeSpan.FromSeconds(45);

    /// <summary>The longest the helper may take to answer once connected.</summary>
    public static readonly TimeSpan AnswerLimit = TimeSpan.FromSeconds(60);

    private readonly string pipeName;
    /// <summary>
    /// Compared by SID value against the connected pipe's owner in ExchangeAsync.
    /// </summary>
    private readonly IReadOnlyCollection<SecurityIdentifier> trustedOwners;

    /// <summary>True when this process runs as SYSTEM or as an administrator,
    /// the identities that may change the firewall.</summary>
    public static bool MayChangeFirewall()
    {
        // IsSystem covers the LocalSystem account, whose token may not show the Administrators
        // role, so both checks are needed.
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem
            || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public FirewallHelperClient(
        string? pipeName = null,
        IReadOnlyCollection<SecurityIdentifier>? trustedOwners = null)
    {
        this.pipeName = pipeName ?? "lansavio-firewall";
        // Only a pipe owned by SYSTEM or Administrators is ever written to or
        // read from.
        this.trustedOwners = trustedOwners
            ?? new SecurityIdentifier[]
            {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            };
    }

    public string Name => "windows-firewall-helper";

    public bool ExpiresByItself => false;

    public async Task<string> BlockAsync(BlockRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The address is put in canonical text first, so the helper receives one form for any
        // spelling of the same address.
        return await SendAsync(new FirewallHelperRequest(
            "block", ResponseAddress.CanonicalText(request.Address), request.Direction),
            token).ConfigureAwait(false);
    }

    public Task<string> UnblockAsync(string address, CancellationToken token) =>
        SendAsync(new FirewallHelperRequest(
            "unblock", ResponseAddress.CanonicalText(address)), token);

    public Task<string> CleanupAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("cleanup"), token);

    public Task<string> PingAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("ping"), token);

    public Task<string> QuarantineAsync(
        IReadOnlyList<System.Net.IPAddress> allowed, CancellationToken token) =>
        SendAsync(new FirewallHelperRequest(
            "quarantine", string.Join(",", allowed)), token);

    public Task<string> ReleaseAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("release"), token);

    public Task<string> KernelAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("kernel"), token);

    /// <summary>Asks the helper to suspend the process.</summary>
    public Task<string> SuspendAsync(int pid, CancellationToken token) =>
        SendAsync(new FirewallHelperRequest(
            "suspend", pid: pid.ToString(CultureInfo.InvariantCulture)), token);

    /// <summary>Asks the helper to resume a suspended process.</summary>
    public Task<string> ResumeAsync(int pid, CancellationToken token) =>
        SendAsync(new FirewallHelperRequest(
            "resume", pid: pid.ToString(CultureInfo.InvariantCulture)), token);

    public Task<string> IsolateAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("isolate"), token);

    /// <summary>The user sessions the helper reports, optionally narrowed to
    /// one process.</summary>
    public async Task<(IReadOnlyList<UserSession> Sessions, int? Reached)> SessionsAsync(
        long? processId, CancellationToken token)
    {
        // Session requests use the 45-second connect wait. A process id is sent only when it is
        // positive, so null, zero or a negative id asks for all sessions.
        string detail = await SendAsync(
            SessionLockConnectLimit,
            new FirewallHelperRequest("sessions", pid: processId is > 0
                ? processId.Value.ToString(CultureInfo.InvariantCulture) : null),
            token).ConfigureAwait(false);
        try
        {
            return FirewallHelperSessions.Parse(detail);
        }
        catch (FormatException ex)
        {
            // A reply that cannot be parsed is reported with the same exception type as any other
            // helper failure, so callers handle one type.
            throw new BlockExecutorException(ex.Message);
        }
    }

    /// <summary>Logs one session off through the helper.</summary>
    public Task<string> SignOffAsync(int sessionId, string address, CancellationToken token) =>
        SendAsync(SessionLockConnectLimit,
            new FirewallHelperRequest(
                "signoff", address: address,
                sessionId: sessionId.ToString(CultureInfo.InvariantCulture)),
            token);

    public Task<string> IsolationStatusAsync(CancellationToken token) =>
        SendAsync(new FirewallHelperRequest("isolation-status"), token);

    /// <summary>The isolation state, read from the helper's whole reply.</summary>
    public async Task<IsolationReport> IsolationReportAsync(CancellationToken token)
    {
        // ExchangeAsync is called directly instead of SendAsync, so a reply whose Ok flag is false
        // still reaches IsolationReport rather than raising an exception.
        var reply = await ExchangeAsync(
            new FirewallHelperRequest("isolation-status"), token).ConfigureAwait(false);
        return IsolationReport.FromHelperReply(reply);
    }

    private Task<string> SendAsync(FirewallHelperRequest request, CancellationToken token) =>
        SendAsync(ConnectLimit, request, token);

    /// <summary>
    /// Any reply whose Ok flag is false becomes a BlockExecutorException carrying the helper's
    /// detail text; otherwise that text is the result.
    /// </summary>
    private async Task<string> SendAsync(
        TimeSpan connectLimit, FirewallHelperRequest request, CancellationToken token)
    {
        FirewallHelperReply reply = await ExchangeAsync(
            request, token, connectLimit).ConfigureAwait(false);
        if (!reply.Ok)
        {
            throw new BlockExecutorException(reply.Detail);
        }
        return reply.Detail;
    }

    private async Task<FirewallHelperReply> ExchangeAsync(
        FirewallHelperRequest request, CancellationToken token,
        TimeSpan? connectLimit = null)
    {
        // Identification level lets the server learn who the client is without being able to act
        // as that account.
        using var pipe = new NamedPipeClientStream(
            ".", this.pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            // The limit is given in milliseconds: 5000 by default, 45000 for the session requests.
            await pipe.ConnectAsync(
                (int)(connectLimit ?? ConnectLimit).TotalMilliseconds,
                token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A timeout here means no server instance accepted a connection within the limit.
            throw new BlockExecutorException(
                "the LansaVio firewall helper does not answer "
                + "(service LansaVioFirewall): start it, or run "
                + "lansavio-agent install from an elevated prompt");
        }
        catch (UnauthorizedAccessException)
        {
            throw new BlockExecutorException(
                "this account may not use the LansaVio firewall helper "
                + "(its pipe admits only the sensor service LansaVio)");
        }
        // A connected pipe is not trusted yet: another process may have created
        // it first, so its owner is checked before anything is sent.
        SecurityIdentifier? owner;
        try
        {
            // The owner is read from the pipe's security descriptor.
            owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))
                as SecurityIdentifier;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or IOException or InvalidOperationException)
        {
            // A pipe that cannot be checked is not a pipe to read from.
            throw new BlockExecutorException(
                "the firewall helper's pipe cannot be checked ("
                + ex.GetType().Name + "): not used");
        }
        // A missing owner is refused just like an unknown one; with the default set, only
        // LocalSystem or the Administrators group passes.
        if (owner is null || !trustedOwners.Contains(owner))
        {
            throw new BlockExecutorException(
                "the pipe \\\\.\\pipe\\" + pipeName + " is owned by " +
                (owner?.Value ?? "nobody") +
                ", not SYSTEM: something other than the LansaVio firewall "
                + "helper created it, so it is not used");
        }

        // One linked source covers the write, the flush and all the reads together. It ends at the
        // caller's cancellation or after sixty seconds in total, not sixty seconds per read.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(AnswerLimit);
        try
        {
            await pipe.WriteAsync(request.ToLine(), limit.Token).ConfigureAwait(false);
            await pipe.FlushAsync(limit.Token).ConfigureAwait(false);
            // The 4097-byte buffer holds a 4096-byte reply line plus its newline; a longer reply
            // fills the buffer without a newline and is rejected below.
            byte[] buffer = new byte[4097];
            int length = 0;
            // Reading stops at the first newline, at end of stream (a zero-byte read), or when the
            // buffer is full; any bytes after the newline are ignored.
            while (length < buffer.Length)
            {
                int read = await pipe.ReadAsync(buffer.AsMemory(length), limit.Token)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                length += read;
                // The whole filled part is searched each time, because a newline may arrive in any
                // chunk.
                if (Array.IndexOf(buffer, (byte)'\n', 0, length) >= 0)
                {
                    break;
                }
            }
            int end = Array.IndexOf(buffer, (byte)'\n', 0, length);
            if (end < 0)
            {
                throw new BlockExecutorException(
                    "the firewall helper gave no complete answer");
            }

            // The parsed span ends just before the newline.
            return FirewallHelperReply.Parse(buffer.AsSpan(0, end));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The when filter separates the sixty-second answer limit from the caller's own
            // cancellation, which still propagates as OperationCanceledException.
            throw new BlockExecutorException(
                "the firewall helper did not answer within "
                + AnswerLimit.TotalSeconds + " seconds");
        }
        catch (FormatException ex)
        {
            throw new BlockExecutorException(ex.Message);
        }
        catch (IOException ex)
        {
            // A write or read that fails because the helper closed or dropped the pipe ends up
            // here.
            throw new BlockExecutorException(
                "the link to the firewall helper broke: " + ex.Message);
        }
    }
}

using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>
/// The LocalSystem end of the pipe the tray of each session talks to.
/// The DACL grants the creator, SYSTEM, administrators and the interactive users, and only
/// gates who may talk. The session a request speaks for is the client's session as the
/// kernel reports it (GetNamedPipeClientSessionId), never what the client claims.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SessionLockPipe
{
    public const string PipeName = "lansavio-session";

    /// <summary>
    /// The number of serve loops. The pipe itself allows up to MaxAllowedServerInstances, so a
    /// loop's spare can exist beside the others.
    /// </summary>
    private const int Instances = 4;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);

    private readonly SessionLockTrayBroker broker;
    private readonly AgentLog log;
    private readonly string pipeName;
    private readonly TaskCompletionSource listening = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SessionLockPipe(SessionLockTrayBroker broker, AgentLog log, string? pipeName = null)
    {
        this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.pipeName = pipeName ?? PipeName;
    }

    /// <summary>
    /// The creator and SYSTEM get full control, administrators and interactive users
    /// read/write.
    /// </summary>
    public static PipeSecurity Security()
    {
        // Only the owner and the four allow rules listed here are set; the DACL decides who may
        // connect, never which session is served.
        var security = new PipeSecurity();
        using var creator = WindowsIdentity.GetCurrent();
        security.SetOwner(creator.User!);
        security.AddAccessRule(new PipeAccessRule(creator.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    /// <summary>Completes once the first instance exists; the probe waits on it.</summary>
    public Task Listening => listening.Task;

    public async Task RunAsync(CancellationToken token)
    {
        NamedPipeServerStream? first = null;
        while (first is null)
        {
            try
            {
                // FirstPipeInstance makes creation fail if another process already owns the name.
                // This way the service never joins a pipe someone else made. It retries every 30
                // seconds until it gets the pipe or is cancelled.
                first = Create(firstInstance: true);
                listening.TrySetResult();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.Write($"session-lock pipe cannot be created (another program may hold \\\\.\\pipe\\{pipeName}): {e.Message}");
                // Only the first outcome counts: TrySet lets a later success or failure be ignored
                // once the task has completed.
                listening.TrySetException(e);
                try { await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
        // Several instances, so locks from several sessions need not wait on each other.
        await Task.WhenAll(Enumerable.Range(0, Instances)
            .Select(index => Task.Run(() => ServeLoopAsync(index == 0 ? first : null, token)))).ConfigureAwait(false);
    }

    /// <summary>
    /// The DACL is applied at creation, so every instance, not only the first, carries the same
    /// access rules.
    /// </summary>
    private NamedPipeServerStream Create(bool firstInstance) =>
        NamedPipeServerStreamAcl.Create(
            pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (firstInstance ? PipeOptions.FirstPipeInstance : 0),
            inBufferSize: 4096, outBufferSize: 4096, Security(), HandleInheritability.None);

    private async Task ServeLoopAsync(NamedPipeServerStream? initial, CancellationToken token)
    {
        NamedPipeServerStream? pipe = initial;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A null pipe here means the previous spare could not be made, so this tries once
                // more at the top of the loop.
                pipe ??= Create(firstInstance: false);
                try { await pipe.WaitForConnectionAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (IOException)
                {
                    // The client left before the connection completed; this instance is replaced
                    // at the top of the loop.
                    await pipe.DisposeAsync();
                    pipe = null;
                    continue;
                }
                // Keep a serving instance whatever happens next: without
                // this spare a window with no instance between creation and the
                // connect let a client race straight into ERROR_FILE_NOT_FOUND.
                NamedPipeServerStream? spare = null;
                // The spare must exist before this connection is served; during serving, this loop
                // has no other instance listening.
                try { spare = Create(firstInstance: false); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { log.Write($"session-lock pipe: no replacement instance: {e.Message}"); }
                try { await ServeOneAsync(pipe, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                { spare?.Dispose(); break; }
                // A timeout or a client that hung up mid-exchange must never end the loop.
                catch (Exception e) when (e is IOException or OperationCanceledException or FormatException
                    or Win32Exception or InvalidOperationException) { }
                finally { await pipe.DisposeAsync(); }
                // Ownership passes to the spare. After a failed spare, a null here makes the next
                // pass create a fresh instance.
                pipe = spare;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { log.Write($"session-lock pipe loop stopped: {e.Message}"); }
        finally { if (pipe is not null) await pipe.DisposeAsync(); }
    }

    private async Task ServeOneAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        // The session comes from the kernel, not from the caller.
        if (!GetNamedPipeClientSessionId(pipe.SafePipeHandle, out uint session))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Five seconds covers the whole read and reply, so a client that stalls cannot hold an
        // instance.
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        // That is 2049 bytes. A request line without its newline gets at most this much before
        // parsing fails.
        var buffer = new byte[SessionLockTrayRequest.MaxBytes + 1];
        int length = 0;
        // Reading stops at the first newline, when the buffer is full, or at end of stream;
        // anything after the newline is ignored.
        while (length < buffer.Length && Array.IndexOf(buffer, (byte)'\n', 0, length) < 0)
        {
            int read = await pipe.ReadAsync(buffer.AsMemory(length), limit.Token).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        var newline = Array.IndexOf(buffer, (byte)'\n', 0, length);
        SessionLockTrayReply reply;
        try
        {
            var request = SessionLockTrayRequest.Parse(
                buffer.AsSpan(0, newline < 0 ? length : newline + 1));
            // The cast holds because Windows session IDs are small.
            reply = broker.Handle((int)session, request);
        }
        catch (FormatException e)
        {
            // Refused, said aloud.
            reply = new SessionLockTrayReply("result", null, null, 0, false, $"refused: {e.Message}");
        }
        // Wipes the request bytes, which may hold a PIN or password, before the reply goes out.
        Array.Clear(buffer);
        await pipe.WriteAsync(reply.ToLine(), limit.Token).ConfigureAwait(false);
        await pipe.FlushAsync(limit.Token).ConfigureAwait(false);
    }
}

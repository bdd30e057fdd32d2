using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LansaVio.Agent;

/// <summary>
/// An ssh tunnel this agent started and owns: kept while it stands, and
/// never a second one. Whether a tunnel is already there is asked of the
/// local port: if it can still be bound on loopback, nothing holds it and
/// a tunnel is started; otherwise nothing is spawned.
/// </summary>
public sealed class SshTunnel(IReadOnlyList<string> command, int localPort) : IDisposable
{
    private readonly IReadOnlyList<string> command = command
        ?? throw new ArgumentNullException(nameof(command));
    private readonly int localPort = localPort;

    private Process? process;

    /// <summary>True while a tunnel this agent started still stands.</summary>
    public bool Owned => this.process is { HasExited: false };

    /// <summary>How many times one has been started — for the status page.</summary>
    public int Starts { get; private set; }

    /// <summary>
    /// Makes sure a tunnel is up: spawns one only when nothing — ours or
    /// another tunnel — already holds the local port.
    /// </summary>
    public void Ensure()
    {
        // An exited process left in the field would count as "ours" and block any restart forever.
        if (this.process is { HasExited: true })
        {
            // A tunnel we held that ssh has since exited: forget it, so
            // "not up" can mean what it says.
            this.process.Dispose();
            this.process = null;
        }

        // A tunnel of ours still running, or anything already listening on the port, means nothing
        // is spawned. This keeps a second tunnel from ever starting.
        if (this.process is not null || !PortUnused(this.localPort))
            return;

        // The first element is the program and the rest are arguments, one each, so no shell
        // splits or quotes them.
        ProcessStartInfo start = new(this.command[0])
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        for (int i = 1; i < this.command.Count; i++)
            start.ArgumentList.Add(this.command[i]);

        Process spawned = Process.Start(start)
            ?? throw new InvalidOperationException("ssh did not start");
        // Closing stdin up front means ssh never waits on the agent for input.
        spawned.StandardInput.Close();

        // Drained as it runs, so nothing wedges — the output itself is of
        // no use.
        spawned.OutputDataReceived += static (_, _) => { };
        spawned.ErrorDataReceived += static (_, _) => { };
        // Both pipes must be read, or a full pipe buffer would stall ssh.
        spawned.BeginOutputReadLine();
        spawned.BeginErrorReadLine();

        this.process = spawned;
        // Counts only starts that actually spawned a process.
        ++this.Starts;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Process? owned = this.process;
        if (owned is { HasExited: false })
        {
            try
            {
                // Kills the whole process tree, then waits at most five seconds so disposal cannot
                // hang.
                this.process!.Kill(true);
                this.process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
                // Exited between the check and the call.
            }
        }

        this.process?.Dispose();
        this.process = null;
    }

    // The port is free when it can be bound exclusively on loopback; a
    // refusal means something already holds it.
    private static bool PortUnused(int port)
    {
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        try
        {
            // Exclusive use makes a port shared with another listener read as taken, not free.
            socket.ExclusiveAddressUse = true;
            // Only loopback is probed, since that is where the forward listens. A successful bind
            // is released when the socket is disposed.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

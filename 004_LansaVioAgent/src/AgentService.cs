using System.ServiceProcess;

namespace LansaVio.Agent;

/// <summary>
/// The Windows Services host. It runs the same <see cref="SensorHost"/> loop as the
/// foreground process, bounded by a cancellation that the service manager fires on
/// stop or shutdown.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AgentService : ServiceBase
{
    public const string Name = "LansaVio";
    private readonly AgentConfiguration configuration;
    private readonly AgentLog log;
    private CancellationTokenSource? stopping;
    private Task? run;

    public AgentService(AgentConfiguration configuration, AgentLog log)
    {
        this.configuration = configuration;
        this.log = log;
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        stopping = new CancellationTokenSource();
        var token = stopping.Token;
        // The token is also handed to Task.Run, so a stop before the loop is scheduled cancels it
        // without running it.
        run = Task.Run(() => SensorHost.RunAsync(configuration, log, token), token);
        run.ContinueWith(
            task =>
            {
                // A fault after cancellation is treated as part of stopping and is not logged as a
                // failure.
                if (task.IsFaulted && !token.IsCancellationRequested)
                {
                    log.Write($"sensor loop failed: {task.Exception?.GetBaseException().GetType().Name}: {task.Exception?.GetBaseException().Message}");
                    // Stopping with a nonzero exit code leaves the restart to the
                    // service manager's recovery actions.
                    ExitCode = 1;
                    // Stop runs on a pool thread and enters OnStop, which cancels and waits
                    // briefly on a task that has already ended.
                    Stop();
                }
            },
            TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        stopping?.Cancel();
        try
        {
            // The wait is bounded at 15 seconds so a stuck loop cannot hold the service manager
            // past its stop timeout; after that the loop is left running.
            run?.Wait(TimeSpan.FromSeconds(15));
        }
        catch (AggregateException)
        {
            // Recorded above.
        }
        log.Write("service stopped");
    }

    /// <summary>
    /// Shutdown takes the same path as stop, so the loop also gets cancelled and waited on when the
    /// machine goes down.
    /// </summary>
    protected override void OnShutdown() => OnStop();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            stopping?.Dispose();
        }
        base.Dispose(disposing);
    }
}

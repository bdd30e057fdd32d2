namespace LansaVio.Core.Kernel;

/// <summary>
/// One event from the kernel sensor (the ETW kernel session on Windows, the perf tracer on Linux):
/// a process started, connected out, or reached into another process.
/// </summary>
/// <param name="Kind">What happened.</param>
/// <param name="At">When the sensor read it.</param>
/// <param name="Pid">The process that did it.</param>
/// <param name="Image">That process's program, a full path where the kernel gave one.</param>
public sealed record KernelEvent(KernelEventKind Kind, DateTimeOffset At, int Pid, string Image)
{
    /// <summary>A started process's parent (<see cref="KernelEventKind.ProcessStart"/>).</summary>
    public int ParentPid { get; init; }

    /// <summary>The parent's program; empty when it is not known.</summary>
    public string ParentImage { get; init; } = "";

    /// <summary>The address connected to (<see cref="KernelEventKind.Connect"/>).</summary>
    public string? RemoteAddress { get; init; }

    /// <summary>The port connected to.</summary>
    public int RemotePort { get; init; }

    /// <summary>The process reached into (<see cref="KernelEventKind.ProcessAccess"/> and
    /// <see cref="KernelEventKind.ProcessControl"/>).</summary>
    public int TargetPid { get; init; }

    /// <summary>The target's program; empty when it is not known.</summary>
    public string TargetImage { get; init; } = "";
}

namespace LansaVio.Platform.Linux;

/// <summary>
/// One record of the host's log, from the journal or from a syslog file, as <see cref="LinuxLogRules" /> reads it.
/// </summary>
/// <param name="At">When the record was written.</param>
/// <param name="Program">The program that wrote it (<c>sshd</c>, <c>sudo</c>, <c>useradd</c>, ...); <c>kernel</c> for the kernel's own.</param>
/// <param name="Message">The text of the record, without the syslog header.</param>
public sealed record LinuxLogEntry(DateTimeOffset At, string Program, string Message)
{
    /// <summary>Whether the kernel itself wrote the record.</summary>
    public bool Kernel { get; init; }

    /// <summary>
    /// Whether the sender the record names is the process that really sent it. The journal records the sender's
    /// own process name beside the name it gives itself, so a mismatch is <see langword="false" />; a syslog file
    /// keeps no such record, so its lines are <see langword="null" />.
    /// </summary>
    public bool? SenderVerified { get; init; }

    /// <summary>How long after start-up the record was written, by the record's own clock, when it has one.</summary>
    public TimeSpan? SinceBoot { get; init; }
}

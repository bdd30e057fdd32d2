namespace LansaVio.Platform.Linux;

/// <summary>How the machine's authentication records are read.</summary>
public enum LinuxLogMode
{
    /// <summary>The operating system's structured log, then plain files.</summary>
    Auto,
    /// <summary>Only the operating system's structured log.</summary>
    Journal,
    /// <summary>Only the plain files distributions keep, for a machine that runs no journal.</summary>
    Files,
    /// <summary>No log detections at all.</summary>
    Off,
}

namespace LansaVio.Platform.Linux;

/// <summary>
/// Reading the machine's live process table. <c>/proc/&lt;pid&gt;</c> is the kernel's own record of what
/// every process holds right now, so the program behind a network socket is shown by the machine itself.
/// Every read tolerates the processes that exit between being listed and being read.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public static class LinuxProcesses
{
    /// <summary>The most descriptors to examine in one pass before giving up on the rest of this tick.
    /// A server holding millions of descriptors is real and legitimate, and resolving every one of them every
    /// pass is this detector's entire cost if nothing bounds it.</summary>
    private const int MaxDescriptors = 200000;

    /// <summary>
    /// The name of the process holding a socket with this inode, or null when no such process still holds
    /// it. A connection names its socket by inode, and each process's descriptors name the sockets it holds.
    /// <paramref name="procRoot" /> is a parameter so that a test can supply a tree to read.
    /// </summary>
    public static string? ProgramOwning(string procRoot, long inode)
    {
        ArgumentNullException.ThrowIfNull(procRoot);
        // A descriptor for a socket links to text of the form "socket:[12345]", so the inode is
        // matched as that exact link target.
        var wanted = "socket:[" + inode.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";

        var examined = 0;
        IEnumerable<string> directories;
        try
        {
            // Listed up front so a failure to list the root returns null once; later failures
            // inside one process are confined to that process.
            directories = Directory.EnumerateDirectories(procRoot).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        foreach (var process in directories)
        {
            // Only numeric entries are processes; other entries under the root, such as "net" or
            // "self", are skipped.
            if (!Path.GetFileName(process).All(char.IsAsciiDigit))
            {
                continue;
            }
            try
            {
                foreach (var descriptor in Directory.EnumerateFileSystemEntries(Path.Combine(process, "fd")))
                {
                    if (++examined > MaxDescriptors)
                    {
                        // Past the cap the owner is reported as unknown rather than searched for
                        // further, so the answer is null even if a later process holds the socket.
                        return null;
                    }
                    // A descriptor that closes between listing and reading throws and abandons
                    // only this process's remaining descriptors.
                    if (new FileInfo(descriptor).LinkTarget != wanted)
                    {
                        continue;
                    }
                    // comm is the executable's name as the process holds it, truncated to fifteen characters.
                    return File.ReadAllText(Path.Combine(process, "comm")).Trim();
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The process exited, or another principal's descriptors are not readable.
            }
        }
        return null;
    }
}

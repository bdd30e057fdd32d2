namespace LansaVio.Core.Response;

/// <summary>
/// Finds the system programs the sensor runs (nft, getent, needs-restarting). A service's PATH
/// often lacks the sbin folders, so those are searched after it.
/// </summary>
public static class SystemPrograms
{
    private static readonly string[] UnixFolders =
        ["/usr/local/sbin", "/usr/local/bin", "/usr/sbin", "/usr/bin", "/sbin", "/bin"];

    /// <summary>
    /// The full path of the program <paramref name="name"/> (a bare file name), or
    /// <see langword="null"/> when no folder of the PATH or the system folders holds it.
    /// </summary>
    public static string? Find(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // A name with a folder in it is not looked up: only bare program names are found.
        if (name.IndexOfAny(['/', '\\']) >= 0)
            return null;
        var file = OperatingSystem.IsWindows() && !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name + ".exe"
            : name;
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            // A relative PATH entry would resolve against whatever the working directory is.
            .Where(Path.IsPathFullyQualified)
            .Concat(OperatingSystem.IsWindows()
                ? [Environment.GetFolderPath(Environment.SpecialFolder.System)]
                : UnixFolders);
        foreach (var folder in folders.Where(folder => folder.Length > 0).Distinct(StringComparer.Ordinal))
        {
            var path = Path.Combine(folder, file);
            if (File.Exists(path) && (OperatingSystem.IsWindows()
                || (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0))
                return path;
        }
        return null;
    }
}

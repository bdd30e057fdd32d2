using System.Globalization;
using System.IO;

namespace LansaVio.Agent;

/// <summary>
/// One line per event, written to the console and to <c>agent.log</c> in the given
/// directory. The log file rotates at a megabyte.
/// </summary>
public sealed class AgentLog
{
    private const long MaxBytes = 1024 * 1024;
    private readonly string? path;
    private readonly TextWriter? console;
    private readonly object gate = new();

    public AgentLog(string? directory, TextWriter? console = null)
    {
        this.console = console;
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "agent.log");
        }
    }

    public void Write(string message)
    {
        // The timestamp is taken before the lock, so under contention lines can land slightly out
        // of time order.
        var line = $"{DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)} {message}";
        lock (gate)
        {
            console?.WriteLine(line);
            if (path is null)
            {
                return;
            }
            try
            {
                // Rotation is checked before each append, so the file can pass 1 MiB by one line;
                // only one older file is kept, and each rotation overwrites it.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }
                // Only IOException is swallowed; an access error while writing the log still
                // reaches the caller.
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Losing a log line is not worth stopping a host over.
            }
        }
    }
}

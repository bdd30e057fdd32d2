using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace LansaVio.Core.Response;

/// <summary>
/// The <see cref="ICommandRunner"/> that runs real programs: the program is started directly
/// with its argument list (no shell), given its standard input, and waited for within a limit.
/// </summary>
public sealed class ProcessCommandRunner : ICommandRunner
{
    /// <summary>A runner that waits up to a minute for each program.</summary>
    public static ProcessCommandRunner Default { get; } = new(TimeSpan.FromMinutes(1));

    private readonly TimeSpan wait;

    /// <param name="wait">How long a program may run before it is killed.</param>
    public ProcessCommandRunner(TimeSpan wait)
    {
        if (wait <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(wait), "the wait must be longer than zero");
        this.wait = wait;
    }

    /// <summary>
    /// Runs the program to its end. A program that outlives the wait is killed with its children
    /// and an <see cref="OperationCanceledException"/> is thrown that is not the caller's own
    /// token; one that cannot be started throws <see cref="Win32Exception"/>.
    /// </summary>
    public async Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string? standardInput, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrEmpty(program);
        ArgumentNullException.ThrowIfNull(arguments);
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // No byte order mark: nft and netsh read the input as plain text.
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(wait);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("the program " + program + " did not start");
        try
        {
            // Both streams are drained while the program runs, so a full pipe never stalls it.
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);
            var error = process.StandardError.ReadToEndAsync(limit.Token);
            try
            {
                if (!string.IsNullOrEmpty(standardInput))
                    await process.StandardInput.WriteAsync(standardInput.AsMemory(), limit.Token).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program ended without reading all of its input; its exit code says how it went.
            }
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            return new CommandResult(process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // It ended by itself in the meantime.
            }
            throw;
        }
    }
}

using System.Net;
using System.Net.Sockets;

namespace LansaVio.Core.Response;

/// <summary>
/// Quarantines a machine with two Windows Firewall block rules, one inbound and one outbound,
/// covering every remote address except loopback and the allow list.
/// </summary>
/// <remarks>
/// The rule name carries no per-run state, so a crashed release just needs running again.
/// </remarks>
public sealed class WindowsQuarantineExecutor : IQuarantineExecutor
{
    /// <summary>Inbound block rule.</summary>
    public const string InRule = "LansaVio block quarantine-in";

    /// <summary>Outbound block rule.</summary>
    public const string OutRule = "LansaVio block quarantine-out";

    public WindowsQuarantineExecutor(ICommandRunner runner, string? netsh = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        this.runner = runner;
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        this.netsh = netsh ?? Path.Combine(system.Length == 0 ? @"C:\Windows\System32" : system, "netsh.exe");
    }

    private readonly ICommandRunner runner;
    private readonly string netsh;

    public async Task<string> QuarantineAsync(IReadOnlyList<IPAddress> allowed, CancellationToken token)
    {
        // The ranges are computed before any rule is touched, so a bad allow list throws with the
        // old rules still in place.
        IReadOnlyList<string> ranges = QuarantineSettings.BlockedRanges(allowed);
        // Existing rules are deleted first, so quarantining again replaces them instead of adding
        // duplicates under the same name.
        await DeleteAsync(token).ConfigureAwait(false);
        foreach ((string rule, string direction) in new[] { (InRule, "in"), (OutRule, "out") })
        {
            CommandResult result = await runner.RunAsync(netsh, AddArguments(rule, direction, ranges), null, token).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                // If one add fails, both rules are swept, so the machine is never left with a
                // one-way block.
                await DeleteAsync(token).ConfigureAwait(false);
                throw new BlockExecutorException("netsh could not add " + rule + " (" + result.Describe() + ")");
            }
        }
        // The message lists only the allow list, although loopback also stays reachable.
        return "quarantined: Windows Firewall blocks everything except " + string.Join(", ", allowed);
    }

    public async Task<string> ReleaseAsync(CancellationToken token)
    {
        await DeleteAsync(token).ConfigureAwait(false);
        return "quarantine lifted (Windows Firewall rules removed)";
    }

    /// <summary>The argument list of one quarantine rule, blocking the given ranges.</summary>
    public static IReadOnlyList<string> AddArguments(string rule, string direction, IReadOnlyList<string> ranges)
    {
        return
        [
            "advfirewall", "firewall", "add", "rule", "name=" + rule, "dir=" + direction,
            "action=block", "enable=yes", "profile=any", "remoteip=" + string.Join(",", ranges),
            "description=LansaVio quarantine: only the LansaVio Server and management addresses stay reachable",
        ];
    }

    /// <summary>Already-absent rules are not an error: the sweep after a failed add relies on it.</summary>
    private async Task DeleteAsync(CancellationToken token)
    {
        foreach (string rule in new[] { InRule, OutRule })
        {
            // Exit codes are ignored, so deleting an absent rule never throws.
            await runner.RunAsync(netsh, ["advfirewall", "firewall", "delete", "rule", "name=" + rule], null, token).ConfigureAwait(false);
        }
    }
}

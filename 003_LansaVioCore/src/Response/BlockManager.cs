using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LansaVio.Core.Response;

/// <summary>How a banner ended. <see cref="BannerOutcome.Unavailable"/> means NO
/// banner state was read, which must answer as neither elapsed nor cancelled.</summary>
public enum BannerOutcome { Elapsed, Cancelled, Unavailable }

/// <summary>Runs a child process with an argument LIST (never a shell string).</summary>
public interface ICommandRunner
{
    /// <summary>
    /// Arguments go as a list, so none is reinterpreted by a shell; the standard input is passed as
    /// given.
    /// </summary>
    Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string? standardInput, CancellationToken token);
}

/// <summary>The firewall implementation that blocks and unblocks one address.</summary>
public interface IBlockExecutor
{
    Task<string> BlockAsync(BlockRequest request, CancellationToken token);

    Task<string> UnblockAsync(string address, CancellationToken token);
}

/// <summary>What a firewall implementation reports about itself: its name,
/// whether the firewall expires a block by itself, and a cleanup pass.</summary>
public interface IBlockExecutorFeatures
{
    string Name { get; }

    /// <summary>
    /// When true, a block is expected to lapse in the firewall itself without an unblock call.
    /// </summary>
    bool ExpiresByItself { get; }

    Task<string> CleanupAsync(CancellationToken token);
}

/// <summary>Isolates the host to the allowed addresses and releases it again.</summary>
public interface IQuarantineExecutor
{
    /// <summary>
    /// Every address not in the allowed list is cut off, so the list must keep management
    /// reachable.
    /// </summary>
    Task<string> QuarantineAsync(IReadOnlyList<IPAddress> allowed, CancellationToken token);

    Task<string> ReleaseAsync(CancellationToken token);
}

/// <summary>Result codes of a block or unblock request.</summary>
public static class ResponseCodes
{
    /// <summary>
    /// Stable wire strings, recorded and compared as given; renaming one changes what reports and
    /// readers see.
    /// </summary>
    public const string Disabled = "disabled", StopFile = "stop_file", Invalid = "invalid", TooWide = "too_wide",
        NotUnicast = "not_unicast", Allowlist = "allowlist", Management = "management", LocalAddress = "local_address",
        AdminSession = "admin_session", FleetAddress = "fleet_address", AlreadyBlocked = "already_blocked", Extended = "extended",
        MaxActive = "max_active", DryRun = "dry_run", Blocked = "blocked", ExecutorFailed = "executor_failed",
        NotBlocked = "not_blocked", Unblocked = "unblocked";
}

using System.Globalization;
using System.Net.Sockets;

namespace LansaVio.Core.Response;

/// <summary>
/// Blocks on Linux with a dedicated nftables table holding two timeout sets. One rule pair drops
/// traffic to and from the sets in the inet family, which covers IPv4 and IPv6 under one hook.
/// </summary>
/// <remarks>
/// Elements are replaced with an add, delete, add sequence. The first add makes sure the delete
/// finds an element, and the delete makes renewing a block restart its timeout. The script is fed
/// on standard input, and the address is canonicalised before it is interpolated.
/// </remarks>
public sealed class NftablesExecutor : IBlockExecutor, IBlockExecutorFeatures
{
    /// <summary>The table owned by LansaVio; cleanup deletes it whole.</summary>
    public const string Table = "lansavio";

    /// <summary>The usual location of nft; /usr/sbin is rarely part of a service's PATH.</summary>
    public const string DefaultProgram = "/usr/sbin/nft";

    /// <summary>Thirty days, the longest timeout handed to a set.</summary>
    public const int LongestSeconds = 2_592_000;

    /// <summary>
    /// The program is kept as given and not resolved here; LocateProgram is the helper that
    /// searches for nft.
    /// </summary>
    public NftablesExecutor(ICommandRunner runner, string program = DefaultProgram)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(program);
        this.runner = runner;
        Program = program;
    }

    private readonly ICommandRunner runner;

    /// <summary>The nft program run for blocking; overridable because the packages put theirs elsewhere.</summary>
    public string Program { get; }

    /// <summary>The nft found on the system, falling back to the conventional location.</summary>
    public static string LocateProgram()
    {
        return SystemPrograms.Find("nft") ?? DefaultProgram;
    }

    public string Name => "nftables";

    /// <summary>A timed element removes itself, so no unblock job is ever queued.</summary>
    public bool ExpiresByItself => true;

    public const string Ruleset =
        "add table inet lansavio\n" +
        "add set inet lansavio blocked4 { type ipv4_addr; flags timeout; }\n" +
        "add set inet lansavio blocked6 { type ipv6_addr; flags timeout; }\n" +
        "add chain inet lansavio input { type filter hook input priority -10; policy accept; }\n" +
        "add chain inet lansavio output { type filter hook output priority -10; policy accept; }\n" +
        "flush chain inet lansavio input\n" +
        "flush chain inet lansavio output\n" +
        "add rule inet lansavio input ip saddr @blocked4 drop\n" +
        "add rule inet lansavio input ip6 saddr @blocked6 drop\n" +
        "add rule inet lansavio output ip daddr @blocked4 drop\n" +
        "add rule inet lansavio output ip6 daddr @blocked6 drop\n";

    /// <summary>The set an address falls into; chosen by family only, so both directions use it.</summary>
    public static string SetFor(string canonicalAddress)
    {
        string text;
        // Only an IPv4 result goes to blocked4; every other outcome of canonicalising falls to
        // blocked6, so callers pass text already canonicalised.
        return ResponseAddress.Canonical(canonicalAddress, out text)?.AddressFamily == AddressFamily.InterNetwork ? "blocked4" : "blocked6";
    }

    /// <summary>
    /// The add-then-delete-then-add sequence; see the class notes for why the delete is not optional.
    /// </summary>
    public static string ElementScript(string address, int seconds)
    {
        // Canonicalising first means only the parsed address text, never the caller's raw string,
        // reaches the nft script.
        string canonical = ResponseAddress.CanonicalText(address);
        // The range check comes after canonicalising, so a bad address is reported before a bad
        // timeout.
        if (seconds < 1 || seconds > LongestSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), "the timeout must be between 1 second and 30 days");
        }
        string set = SetFor(canonical);
        string timeoutText = seconds.ToString(CultureInfo.InvariantCulture);
        // The first add uses a one second timeout only so the delete always finds an element. The
        // final add then starts a fresh timeout even when the address was already blocked with a
        // longer or shorter one.
        return
            "add element inet " + Table + " " + set + " { " + canonical + " timeout 1s }\n" +
            "delete element inet " + Table + " " + set + " { " + canonical + " }\n" +
            "add element inet " + Table + " " + set + " { " + canonical + " timeout " + timeoutText + "s }\n";
    }

    /// <summary>Makes nft read its script from standard input.</summary>
    public static IReadOnlyList<string> ApplyArguments { get; } = ["-f", "-"];

    /// <summary>Deletes the whole table.</summary>
    public static IReadOnlyList<string> CleanupArguments { get; } = ["delete", "table", "inet", Table];

    /// <summary>The command that removes one address for every rollback and the unblock job.</summary>
    public static IReadOnlyList<string> DeleteArguments(string address)
    {
        string canonical = ResponseAddress.CanonicalText(address);
        return ["delete", "element", "inet", Table, SetFor(canonical), "{", canonical, "}"];
    }

    /// <summary>A duration as whole seconds, rounded up and kept inside what a set accepts.</summary>
    public static int Seconds(TimeSpan duration)
    {
        // Rounds up, so a partial second still blocks. For example, 90.2 seconds becomes 91, zero
        // or a negative span becomes 1, and anything past thirty days becomes 2,592,000.
        return (int)Math.Clamp(Math.Ceiling(duration.TotalSeconds), 1, LongestSeconds);
    }

    public async Task<string> BlockAsync(BlockRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        string canonical = ResponseAddress.CanonicalText(request.Address);
        // Every accepted direction leads to the same rules, since the ruleset always drops both
        // ways; the check only rejects unknown values.
        if (request.Direction is not ("in" or "out" or "both"))
        {
            throw new ArgumentException("the direction must be in, out or both", nameof(request));
        }
        int seconds = Seconds(request.Duration);
        // The ruleset goes first in the same script, so the table, sets and chains exist before
        // the element lines run. Its flush lines keep the rule pair from doubling when it is
        // applied again.
        CommandResult result = await runner.RunAsync(Program, ApplyArguments, Ruleset + ElementScript(canonical, seconds), token).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new BlockExecutorException("nft could not block " + canonical + " (" + result.Describe() + ")");
        }
        // The reported seconds are the clamped value actually handed to nft, not the requested
        // duration.
        return "nftables " + SetFor(canonical) + " " + canonical + " for " + seconds.ToString(CultureInfo.InvariantCulture) + "s (both directions)";
    }

    public async Task<string> UnblockAsync(string address, CancellationToken token)
    {
        string canonical = ResponseAddress.CanonicalText(address);
        // A null input means DeleteArguments carries the whole command on the command line.
        CommandResult result = await runner.RunAsync(Program, DeleteArguments(canonical), null, token).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return "removed " + canonical + " from " + SetFor(canonical);
        }
        // An element that has already expired makes nft report absence; that counts as already
        // unblocked rather than as a failure.
        if (!ReportsAbsence(result))
        {
            throw new BlockExecutorException("nft could not unblock " + canonical + " (" + result.Describe() + ")");
        }
        return "no element for " + canonical;
    }

    public async Task<string> CleanupAsync(CancellationToken token)
    {
        // The quarantine table is dropped first, and its result is ignored, because it may well
        // not exist.
        await runner.RunAsync(Program, ["delete", "table", "inet", "lansavio_quarantine"], null, token).ConfigureAwait(false);
        CommandResult result = await runner.RunAsync(Program, CleanupArguments, null, token).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return "deleted table inet " + Table;
        }
        // A missing table means cleanup already happened or blocking never ran, so it is reported
        // rather than thrown.
        if (!ReportsAbsence(result))
        {
            throw new BlockExecutorException("nft could not delete table inet " + Table + " (" + result.Describe() + ")");
        }
        return "table inet " + Table + " was not there";
    }

    /// <summary>Whether nft says a named object does not exist, in which case there is nothing to undo.</summary>
    public static bool ReportsAbsence(CommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Both streams are searched in lower case, so the match does not depend on where nft
        // writes or how it capitalises.
        string text = (result.StandardError + "\n" + result.StandardOutput).ToLowerInvariant();
        return text.Contains("no such file or directory", StringComparison.Ordinal) || text.Contains("does not exist", StringComparison.Ordinal);
    }
}

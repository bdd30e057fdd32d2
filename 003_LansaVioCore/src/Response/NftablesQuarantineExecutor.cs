using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LansaVio.Core.Response;

/// <summary>
/// The <c>quarantine</c> primitive by means of <c>nftables</c>: one table holding
/// two base chains at the very front of both hook points, loaded atomically through a
/// stdin script. The exact inverse is the deletion of the table; the rules themselves
/// are never touched.
/// </summary>
/// <remarks>
/// The verdict is "drop": two chains with a policy of drop intersect, so adding this one
/// does not weaken any other drop chain in a single packet.
/// </remarks>
public sealed class NftablesQuarantineExecutor(ICommandRunner runner, string program) : IQuarantineExecutor
{
    /// <summary>The kernel table. Loading it is all-or-nothing, like the others.</summary>
    public const string Table = "lansavio_quarantine";

    private readonly ICommandRunner runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private readonly string program = program;

    /// <summary>The script handed to <c>nft -f -</c> on the standard input.</summary>
    /// <remarks>
    /// Exposed on its own so the tests compare its exact text instead of sniffing the
    /// command line.
    /// </remarks>
    public static string Script(IReadOnlyList<IPAddress> allowed)
    {
        var v4 = allowed.Select(ResponseAddress.Unmap)
            .Where(static a => a.AddressFamily is AddressFamily.InterNetwork).ToList();
        var v6 = allowed.Select(ResponseAddress.Unmap)
            .Where(static a => a.AddressFamily is AddressFamily.InterNetworkV6).ToList();

        var body = new StringBuilder();
        body.Append("table inet ").Append(Table).Append(" {\n");
        // Each tuple is chain name, hook and address field: input matches the source of incoming
        // packets, output matches the destination of outgoing ones.
        foreach (var (chain, hook, addressField) in new[] { ("input", "input", "saddr"), ("output", "output", "daddr") })
        {
            // policy drop: the addresses in the list are allowed and everything else drops.
            body.Append("  chain ").Append(chain).Append(" {\n")
                .Append("    type filter hook ").Append(hook).Append(" priority -300; policy drop;\n");
            // Loopback always passes, in and out.
            body.Append("    ").Append(hook == "input" ? "iifname" : "oifname").Append(" \"lo\" accept\n");
            // An empty family gets no set line at all, because nft rejects an empty anonymous set;
            // with no addresses only loopback passes.
            if (v4.Count > 0)
                body.Append("    ip ").Append(addressField).Append(" { ")
                    .Append(string.Join(", ", v4)).Append(" } accept\n");
            if (v6.Count > 0)
                body.Append("    ip6 ").Append(addressField).Append(" { ")
                    .Append(string.Join(", ", v6)).Append(" } accept\n");
            body.Append("  }\n");
        }
        body.Append("}\n");
        return body.ToString();
    }

    /// <inheritdoc />
    public async Task<string> QuarantineAsync(IReadOnlyList<IPAddress> allowed, CancellationToken token)
    {
        // Idempotent: a new quarantine replaces the old one instead of failing on it.
        await ReleaseAsync(token).ConfigureAwait(false);
        // "-f -" makes nft read the whole script from stdin as one transaction, so a syntax error
        // loads nothing rather than half a table.
        var result = await runner.RunAsync(program, ["-f", "-"], Script(allowed), token).ConfigureAwait(false);
        if (result.ExitCode is not 0)
            throw new BlockExecutorException(
                $"nft could not load the quarantine table ({result.Describe()})");
        // The message lists the addresses as the caller gave them, before any unmapping.
        return $"quarantined: nftables drops everything except {string.Join(", ", allowed)}";
    }

    /// <inheritdoc />
    public async Task<string> ReleaseAsync(CancellationToken token)
    {
        // A nonzero exit is read as "no table" only when nft reports the table absent, so this
        // never throws on a missing table, and the quarantine can call it before loading
        // unconditionally.
        var deletion = await runner.RunAsync(program, ["delete", "table", "inet", Table], null, token)
            .ConfigureAwait(false);
        // Deleting an absent table is the same desired state; the release is idempotent.
        if (deletion.ExitCode is 0)
            return $"quarantine lifted (table inet {Table} deleted)";
        if (!NftablesExecutor.ReportsAbsence(deletion))
            throw new BlockExecutorException(
                $"nft could not delete the quarantine table ({deletion.Describe()})");
        return "no quarantine table";
    }
}

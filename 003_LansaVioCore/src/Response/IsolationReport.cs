using System.Globalization;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Response;

/// <summary>How the isolation of the named programs stands, as the heartbeat records it.</summary>
/// <param name="State"><see cref="Enforced" />, <see cref="NotEnforced" />, <see cref="None" /> or <see cref="Unknown" />.</param>
/// <param name="Programs">How many programs are isolated.</param>
/// <param name="Detail">Which ones are not, and what is missing, for the finding.</param>
public sealed record IsolationReport(string State, int Programs, string Detail)
{
    /// <summary>Every program the policy names has its block.</summary>
    public const string Enforced = "enforced";

    /// <summary>At least one program names no block.</summary>
    public const string NotEnforced = "not_enforced";

    /// <summary>There is no isolation policy.</summary>
    public const string None = "none";

    /// <summary>The helper could not be reached, so it could not be checked.</summary>
    public const string Unknown = "unknown";

    /// <summary>The category of the finding for a program with no block.</summary>
    public const string FindingCategory = "sensor.isolation_not_enforced";

    /// <summary>The report of a helper with no program to isolate.</summary>
    public const string NoProgram = "no program is isolated";

    private static readonly Regex Entry = new("^[a-z0-9][a-z0-9-]{0,47} (enforced|NOT enforced)", RegexOptions.CultureInvariant);

    /// <summary>Reads the helper's answer.</summary>
    /// <param name="reply">What the helper reported.</param>
    public static IsolationReport FromHelperReply(FirewallHelperReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        // This text equals what ApplyAsync returns when nothing is isolated, and only an OK reply
        // with it means no policy.
        if (reply.Ok && reply.Detail == NoProgram)
        {
            return new IsolationReport(None, 0, reply.Detail);
        }
        // Only parts starting with a valid id and an enforced state count, so a reply of 'a
        // enforced; b NOT enforced' gives 2 programs.
        int programs = reply.Detail.Split("; ").Count(part => Entry.IsMatch(part));
        // A failed reply is not enforced even when the detail names no program.
        return new IsolationReport(reply.Ok ? Enforced : NotEnforced, programs, reply.Detail);
    }

    /// <summary>The report of a helper that could not be reached.</summary>
    /// <param name="why">Why it could not be.</param>
    public static IsolationReport Unreachable(string why) =>
        new(Unknown, 0, why);

    /// <summary>The heartbeat's description of it.</summary>
    public IEnumerable<KeyValuePair<string, string>> HeartbeatFields()
    {
        yield return new("isolation", State);
        yield return new("isolated_programs", Programs.ToString(CultureInfo.InvariantCulture));
    }
}

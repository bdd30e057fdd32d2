/*
 * An immutable value record carrying one watched server's targets, internet-check URLs, polling
 * interval, alert delay and optional text credentials and recipient, compared by value.
 */
namespace LansaVio.Agent;

/// <summary>The authored component settings for one server to watch.</summary>
public sealed record ServerWatchSettings(
    string Name,
    string WatcherName,
    IReadOnlyList<string> Targets,
    IReadOnlyList<string> InternetChecks,
    TimeSpan Every,
    TimeSpan AlertAfter,
    string? TextCredentials,
    string? TextTo)
{
    /// <summary>
    /// A shared default list of two internet-check URLs; the record does not apply it to
    /// InternetChecks itself, so callers pass it in explicitly.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultInternetChecks = new[]
    {
        "http://www.msftconnecttest.com/connecttest.txt",
        "https://1.1.1.1/cdn-cgi/trace",
    };
}

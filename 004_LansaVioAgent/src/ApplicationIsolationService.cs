/*
 * Applies and checks isolation inside the service. ApplyAsync loads the policy, has
 * WindowsApplicationIsolation enforce it, then observes the firewall again, so the reply reports
 * what is in force and not only what was attempted. StatusAsync performs only that observation.
 * Both paths evaluate each program, write the verdict to the status file, log failures, and return
 * a reply whose flag is true only when every program is enforced. A BlockExecutorException from
 * loading, applying or observing becomes a false reply.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>The running service's isolation layer: it applies and checks
/// the machine policy through the firewall and records the verdict.</summary>
[SupportedOSPlatform("windows")]
public sealed class ApplicationIsolationService
{
    readonly ApplicationIsolationStore store;
    readonly WindowsApplicationIsolation firewall;
    readonly AgentLog log;
    /// <summary>
    /// Hashes a program file; a null result is passed to Evaluate unchanged.
    /// </summary>
    readonly Func<string, string?> sha256Of;

    public ApplicationIsolationService(
        ApplicationIsolationStore store,
        WindowsApplicationIsolation firewall,
        AgentLog log,
        Func<string, string?>? sha256Of = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.sha256Of = sha256Of ?? IsolatedProgramPath.Sha256Of;
    }

    /// <summary>Enforce the policy and return the verified check.</summary>
    public async Task<FirewallHelperReply> ApplyAsync(CancellationToken token)
    {
        ApplicationIsolationPolicy policy;
        try
        {
            policy = store.Load();
        }
        catch (BlockExecutorException e)
        {
            // An untrusted or unparsable policy file stops apply before the firewall is touched.
            log.Write("isolation not applied: " + e.Message);
            return new FirewallHelperReply(false, "isolation not applied: " + e.Message);
        }
        try
        {
            var summary = await firewall.ApplyAsync(policy, token).ConfigureAwait(false);
            log.Write("isolation applied: " + summary);
            // Verification runs inside the same try, so an observation failure is reported as
            // "could not be applied", and the apply summary becomes the status file's detail.
            return await StatusAsync(policy, summary, token).ConfigureAwait(false);
        }
        catch (BlockExecutorException e)
        {
            log.Write("isolation could not be applied: " + e.Message);
            return new FirewallHelperReply(false, "isolation could not be applied: " + e.Message);
        }
    }

    /// <summary>Check the policy against the firewall, also persisting the
    /// verdict to the status file.</summary>
    public async Task<FirewallHelperReply> StatusAsync(CancellationToken token)
    {
        try
        {
            // A null detail is written to the status file as "checked".
            return await StatusAsync(store.Load(), null, token).ConfigureAwait(false);
        }
        catch (BlockExecutorException e)
        {
            return new FirewallHelperReply(false, e.Message);
        }
    }

    async Task<FirewallHelperReply> StatusAsync(
        ApplicationIsolationPolicy policy, string? detail, CancellationToken token)
    {
        var observation = await firewall.ObserveAsync(token).ConfigureAwait(false);
        var statuses = WindowsApplicationIsolation.Evaluate(policy, observation, sha256Of);
        // A failed status write is logged by exception type only and leaves the reply unchanged;
        // other exception types propagate.
        try
        {
            store.WriteStatus(statuses, detail ?? "checked", DateTimeOffset.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.Write("the isolation status file could not be written: " + e.GetType().Name);
        }
        // For example, a enforced and b with problems x and y give "a enforced; b NOT enforced: x,
        // y".
        var summary = statuses.Count == 0
            ? "no program is isolated"
            : string.Join("; ", statuses.Select(status => status.Id
                + (status.Enforced ? " enforced" : " NOT enforced: " + string.Join(", ", status.Problems))));
        if (statuses.Any(status => !status.Enforced))
        {
            log.Write("isolation check failed: " + summary);
        }
        // All is true on an empty list, so an empty policy replies success with "no program is
        // isolated".
        return new FirewallHelperReply(statuses.All(status => status.Enforced), summary);
    }
}

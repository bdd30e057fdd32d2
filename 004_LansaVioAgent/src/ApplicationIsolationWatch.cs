using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>
/// Watches whether application isolation is still enforced. There is no notification for that, so the policy is queried on
/// the housekeeping timer, on a task of its own so the timer never waits for the answer. A query that fails is recorded as an
/// unreachable report.
/// </summary>
public sealed class ApplicationIsolationWatch
{
    /// <summary>How often the real policy is read.</summary>
    public static readonly TimeSpan DefaultEvery = TimeSpan.FromMinutes(5);

    private readonly Func<CancellationToken, Task<IsolationReport>> query;
    private readonly TimeSpan every;
    private DateTimeOffset? lastStart;
    private Task? running;
    /// <summary>
    /// Volatile because the query task writes this and the timer thread reads it.
    /// </summary>
    private volatile IsolationReport? current;
    private string? lastState;

    public ApplicationIsolationWatch(Func<CancellationToken, Task<IsolationReport>> query, TimeSpan? every = null)
    {
        this.query = query ?? throw new ArgumentNullException(nameof(query));
        this.every = every ?? DefaultEvery;
    }

    /// <summary>The last answer — <c>null</c> until the first query has completed.</summary>
    public IsolationReport? Current => this.current;

    /// <summary>A query still in flight, for a test to wait on where the floor would not wait — the floor never does.</summary>
    public Task Pending => this.running ?? Task.CompletedTask;

    /// <summary>
    /// Called from the housekeeping timer with its own now. Starts a query when the period has elapsed and none is running;
    /// returns at once either way.
    /// </summary>
    public void Poll(DateTimeOffset now, CancellationToken token)
    {
        // The period is counted from the previous start. A query that outlasts it is followed by
        // the next one on the first Poll after it completes.
        if (this.running is { IsCompleted: false } || (this.lastStart is { } last && now - last < this.every))
        {
            return;
        }

        this.lastStart = now;
        this.running = Task.Run(async () =>
        {
            try
            {
                // Exceptions outside the filter below fault the task and leave the last report in
                // place.
                this.current = await this.query(token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is BlockExecutorException or IOException or TimeoutException or UnauthorizedAccessException or OperationCanceledException or InvalidOperationException)
            {
                // Unknown now: the report says the helper could not be reached.
                this.current = IsolationReport.Unreachable("the firewall helper did not answer: " + e.Message);
            }
        });
    }

    /// <summary>
    /// The detection for a loss of enforcement: said once when enforcement is first seen gone, then again only when it comes
    /// back and is lost again. <c>null</c> while it is enforced, while the answer is unknown, and after the one already said
    /// about this absence.
    /// </summary>
    public Detection? TakeFinding()
    {
        var report = this.current;
        // An unknown answer leaves lastState unchanged, so a loss seen before and after an unknown
        // spell is said only once.
        if (report is null || report.State == "unknown")
        {
            return null;
        }

        if (report.State != "not_enforced")
        {
            this.lastState = report.State;    // seen enforced (or disabled on purpose): the next loss is new and reported
            return null;
        }

        if (this.lastState == "not_enforced")
        {
            return null;
        }

        this.lastState = "not_enforced";
        // The detail is clipped to its first 300 characters.
        var detail = report.Detail.Length <= 300 ? report.Detail : report.Detail[..300];
        return new Detection(
            "sensor.isolation_not_enforced",
            Severity.High,
            $"Application isolation is not enforced on this PC: {detail}");
    }
}

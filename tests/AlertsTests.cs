/*
 * Drives AlertRouter through scripted channels and checks NotificationSemantics. Each Channel
 * records what it is handed and replies from a fixed list of answers, so a test decides in advance
 * which sends are retried, refused or accepted. The per-channel counters are then read back from
 * router.Status(). One test traces severity routing, retry timing and remembered sends, one the
 * normalizing of out-of-range enum values, and one how response decisions become notices or none.
 */
using LansaVio.Core.Alerts;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Tests;

public sealed class AlertsTests
{
    /// <summary>
    /// Answers are used in order and the last one repeats: with Retry then Sent, the first call
    /// gets Retry, and the second and every later call get Sent.
    /// </summary>
    private sealed class Channel(string name, params AlertResult[] answers) : IAlertChannel
    {
        private int call;
        public List<AlertMessage> Sent { get; } = [];
        public string Name => name;

        public Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token)
        {
            Sent.Add(message);
            return Task.FromResult(answers[Math.Min(call++, answers.Length - 1)]);
        }
    }

    private static readonly DateTimeOffset Start = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    // A finding's disposition, as FromDetection gives it for an ordinary category.
    private static AlertMessage Finding(Severity severity, string key) =>
        new("finding", severity, "title " + key, "body", "host-1", Start, key) { Disposition = NotificationDisposition.Review };

    /// <summary>
    /// Status() nests one dictionary per channel name under "channels"; the casts expect that shape
    /// and throw if it differs.
    /// </summary>
    private static IDictionary<string, object?> ChannelStatus(AlertRouter router, string name) =>
        (IDictionary<string, object?>)((IDictionary<string, object?>)router.Status()["channels"]!)[name]!;

    [Fact]
    public async Task RoutesBySeverityRetriesWithBackoffAndRemembersWhatWasSent()
    {
        var mail = new Channel("mail", AlertResult.Retry("503"), AlertResult.Sent());
        var hook = new Channel("hook", AlertResult.Failed("401 unauthorized"));
        var settings = new AlertSettings(true, null, TimeSpan.FromHours(12),
        [
            new AlertChannelSettings("mail", AlertChannelSettings.EmailType, AlertRules.Default),
            new AlertChannelSettings("hook", AlertChannelSettings.WebhookType, AlertRules.Default with { MinSeverity = Severity.Low }),
        ]);
        var router = new AlertRouter(settings, Directory.CreateTempSubdirectory().FullName, [mail, hook], TimeZoneInfo.Utc);

        // Below the default floor (high) only the webhook takes it.
        router.Enqueue(Finding(Severity.Medium, "medium"));
        await router.DeliverAsync(Start, CancellationToken.None);
        Assert.Empty(mail.Sent);
        Assert.Single(hook.Sent);
        // A Failed answer is counted once and not kept for another try, unlike the Retry below.
        Assert.Equal(1L, ChannelStatus(router, "hook")["failed"]);
        Assert.Equal(0, ChannelStatus(router, "hook")["pending"]);

        // High passes both floors; mail's first scripted answer is Retry, so the message stays
        // pending with the reason recorded.
        router.Enqueue(Finding(Severity.High, "high"));
        await router.DeliverAsync(Start, CancellationToken.None);
        Assert.Equal(1, ChannelStatus(router, "mail")["pending"]);
        Assert.StartsWith("retrying: 503", (string)ChannelStatus(router, "mail")["last_error"]!);
        // Not again before the first backoff has passed; then sent and remembered.
        await router.DeliverAsync(Start + AlertRouter.FirstRetry - TimeSpan.FromSeconds(1), CancellationToken.None);
        Assert.Single(mail.Sent);
        // Exactly at Start + FirstRetry the second attempt goes out and gets Sent.
        await router.DeliverAsync(Start + AlertRouter.FirstRetry, CancellationToken.None);
        Assert.Equal(2, mail.Sent.Count);
        Assert.Equal(1L, ChannelStatus(router, "mail")["delivered"]);
        // The same key again is recognized as already delivered to mail and is not queued a second
        // time, so pending stays at zero.
        router.Enqueue(Finding(Severity.High, "high"));
        Assert.Equal(0, ChannelStatus(router, "mail")["pending"]);
        Assert.Equal(TimeSpan.FromMinutes(30), AlertRouter.Backoff(7));
    }

    [Fact]
    public async Task AnUnknownDispositionOrSeverityIsNormalizedToUrgentAndMedium()
    {
        var mail = new Channel("mail", AlertResult.Sent());
        var settings = new AlertSettings(true, null, TimeSpan.FromHours(12),
            [new AlertChannelSettings("mail", AlertChannelSettings.EmailType, AlertRules.Default)]);
        var router = new AlertRouter(settings, Directory.CreateTempSubdirectory().FullName, [mail], TimeZoneInfo.Utc);

        // Urgent passes the severity floor (high), which the medium it becomes would not.
        router.Enqueue(Finding((Severity)42, "odd") with { Disposition = (NotificationDisposition)42 });
        await router.DeliverAsync(Start, CancellationToken.None);
        // Single also shows that the odd message went out once, and that the channel received the
        // normalized values rather than the raw 42s.
        AlertMessage sent = Assert.Single(mail.Sent);
        Assert.Equal(NotificationDisposition.Urgent, sent.Disposition);
        Assert.Equal(Severity.Medium, sent.Severity);
    }

    [Fact]
    public void ResponseNoticesAreBlockedFailedOrNothing()
    {
        var blocked = NotificationSemantics.FromResponse(
            new ResponseDecision(true, "blocked", "scan from 203.0.113.9") { Executed = true, Address = "203.0.113.9" }, Start)!;
        // An executed block becomes a medium notice whose source is the blocked address and whose
        // evidence marks the outcome as applied.
        Assert.Equal(("response.blocked", Severity.Medium, "203.0.113.9"), (blocked.Category, blocked.Severity, blocked.Source));
        Assert.Equal("applied", blocked.Evidence["response_outcome"]);
        Assert.Equal(Detection.FormatTimestamp(Start), blocked.ObservedAt);

        // A decision the executor failed to carry out becomes a high notice with Urgent
        // disposition; an exempt decision gives no notice, so FromResponse returns null.
        var failed = NotificationSemantics.FromResponse(new ResponseDecision(false, "executor_failed", "nft missing"), Start)!;
        Assert.Equal(("response.failed", Severity.High), (failed.Category, failed.Severity));
        Assert.Equal(NotificationDisposition.Urgent, NotificationSemantics.Disposition(failed.Category));
        Assert.Null(NotificationSemantics.FromResponse(new ResponseDecision(false, "exempt", "own address"), Start));
    }
}

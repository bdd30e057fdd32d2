namespace LansaVio.Core.Response;

/// <summary>Connects a session's sensor to the broker: the sensor polls for the one message
/// waiting for its session, reports whether it brought it to the session's user, and passes on
/// any PIN or credentials typed to cancel a banner. A banner is cancelled only by a PIN accepted
/// by the banner's own check or by credentials accepted by the broker's check for that session.
/// Time is measured with a <see cref="System.TimeProvider"/>.</summary>
public sealed class SessionLockTrayBroker
{
    /// <summary>Answers a banner accepts; every answer after that is refused.</summary>
    public const int MaxTries = 5;

    private readonly Func<string, string, int, bool> verifyCredentials;
    private readonly TimeProvider time;
    private readonly object gate = new();
    /// <summary>
    /// At most one message per session: a newer banner or lock request replaces the one waiting.
    /// </summary>
    private readonly Dictionary<int, Pending> pending = new(); // client session id -> the message waiting for it
    private readonly Dictionary<int, (TimeSpan Idle, DateTimeOffset At)> idle = new(); // reported idle per session

    /// <summary>How long a sensor may take to collect a waiting message.</summary>
    public TimeSpan PickupLimit { get; }
    /// <summary>How long after the message is collected the sensor may take to show it.</summary>
    public TimeSpan ShowLimit { get; }

    public SessionLockTrayBroker(
        Func<string, string, int, bool> verifyCredentials,
        TimeProvider? time = null,
        TimeSpan? pickupLimit = null,
        TimeSpan? showLimit = null)
    {
        this.verifyCredentials = verifyCredentials ?? throw new ArgumentNullException(nameof(verifyCredentials));
        this.time = time ?? TimeProvider.System;
        PickupLimit = pickupLimit ?? TimeSpan.FromSeconds(20);
        ShowLimit = showLimit ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>The idle time last reported for the session, carried forward to now; null when
    /// no report has come in the last ten seconds.</summary>
    public TimeSpan? IdleOf(int sessionId)
    {
        lock (gate)
        {
            // A report ten seconds old or more counts as none, so a sensor that stops polling
            // gives no idle time.
            if (!idle.TryGetValue(sessionId, out var entry) || !(time.GetUtcNow() - entry.At < TimeSpan.FromSeconds(10)))
                return null;
            // The reported idle time grows with the time since the report: 4 s idle reported 3 s
            // ago gives 7 s.
            return entry.Idle + (time.GetUtcNow() - entry.At);
        }
    }

    /// <summary>
    /// Puts a banner waiting for whoever is signed in on <paramref name="sessionId"/>, and waits
    /// with it: until a sensor has been given it, until the sensor has put it on screen, and then
    /// until somebody answers it or its length runs out. A sensor that cannot manage any of that
    /// in time costs the caller nothing but the wait.
    /// </summary>
    public async Task<BannerResult> ShowBannerAsync(int sessionId, string message, TimeSpan duration, Func<string?, bool> verifyPin, CancellationToken token)
    {
        // The banner's seconds round up, so 2.1 s is shown as 3.
        var item = new Pending(Guid.NewGuid().ToString("N"), sessionId, lockMode: false, message, (int)Math.Ceiling(duration.TotalSeconds),
            verifyPin);
        lock (gate) pending[sessionId] = item;
        try
        {
            // Each stage has its own limit; with the 20 s defaults a banner of 30 s can keep the
            // caller up to 70 s.
            if (!await Within(item.Collected.Task, PickupLimit, token).ConfigureAwait(false)) return new(BannerOutcome.Unavailable, null);
            if (!await Within(item.Shown.Task, ShowLimit, token).ConfigureAwait(false)) return new(BannerOutcome.Unavailable, null);
            return await Within(item.Cancelled.Task, duration, token).ConfigureAwait(false)
                ? new(BannerOutcome.Cancelled, item.Cancelled.Task.Result) : new(BannerOutcome.Elapsed, null);
        }
        finally
        {
            // Another call may have replaced this message for the session; only this one's own
            // entry is removed.
            lock (gate) if (pending.TryGetValue(sessionId, out var current) && ReferenceEquals(current, item)) pending.Remove(sessionId);
        }
    }

    /// <summary>
    /// Asks whoever is signed in on <paramref name="sessionId"/> to lock, and waits with it: until
    /// a sensor has been given the request, and then until the sensor reports the lock done.
    /// Returns false when nobody collected it in time or the lock was not reported in time.
    /// </summary>
    public async Task<bool> RequestLockAsync(int sessionId, CancellationToken token)
    {
        var item = new Pending(Guid.NewGuid().ToString("N"), sessionId, lockMode: true, null, 0, _ => false);
        lock (gate) pending[sessionId] = item;
        try
        {
            var collected = await Within(item.Collected.Task, PickupLimit, token).ConfigureAwait(false);
            // The report of the lock is given the same limit as the pickup.
            return collected && await Within(item.Done.Task, PickupLimit, token).ConfigureAwait(false);
        }
        finally
        {
            lock (gate) if (pending.TryGetValue(sessionId, out var current) && ReferenceEquals(current, item)) pending.Remove(sessionId);
        }
    }

    /// <summary>Handles one decoded message. Any other session's message, any id the message was
    /// not created with, and any answer without something waiting, are all plain refusals.</summary>
    public SessionLockTrayReply Handle(int clientSession, SessionLockTrayRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            // Only the message for the caller's own session is looked at, so one session's sensor
            // can never answer another's.
            pending.TryGetValue(clientSession, out var item);
            switch (request.Op)
            {
                case SessionLockTrayRequest.Poll:
                    if (request.IdleMilliseconds >= 0)
                        idle[clientSession] = (TimeSpan.FromMilliseconds(request.IdleMilliseconds), time.GetUtcNow());
                    if (item is null) return new(SessionLockTrayReply.None);
                    // A second poll before the message ends gets the same message again;
                    // TrySetResult ignores the repeat.
                    item.Collected.TrySetResult();
                    return item.IsLock
                        ? new(SessionLockTrayReply.Lock, Id: item.Id)
                        : new(SessionLockTrayReply.Banner, Id: item.Id, Message: item.Message, Seconds: item.Seconds);

                case SessionLockTrayRequest.Shown: // the sensor reports it has put the banner on screen
                    if (item is null || item.IsLock || item.Id != request.Id) return Result(false, "no banner was asked for");
                    item.Shown.TrySetResult();
                    return Result(true, "noted");

                case SessionLockTrayRequest.Locked: // the sensor reports a lock the asker asked for has gone through
                    if (item is null || !item.IsLock || item.Id != request.Id) return Result(false, "no lock was asked for");
                    item.Done.TrySetResult();
                    return Result(true, "noted");

                case SessionLockTrayRequest.PinOp: // an answer to a banner
                case SessionLockTrayRequest.Credentials: // an answer to a banner with a user name and password
                    // A banner already cancelled refuses further answers without counting a try.
                    if (item is null || item.IsLock || item.Id != request.Id || item.Cancelled.Task.IsCompleted)
                        return Result(false, "no banner to cancel");
                    // An answer proves the banner was shown, so it counts as shown even if the
                    // shown report never came.
                    item.Shown.TrySetResult();
                    // Tries count before the check, so the sixth answer and later are refused
                    // whether they are right or not.
                    if (++item.Tries > MaxTries) return Result(false, "too many tries; the computer will lock");
                    var accepted = request.Op == SessionLockTrayRequest.PinOp
                        ? item.VerifyPin(request.Pin)
                        : verifyCredentials(request.User!, request.Password!, clientSession);
                    if (!accepted) return Result(false, request.Op == SessionLockTrayRequest.PinOp ? "wrong PIN" : "those credentials are not accepted here");
                    // The text the waiting caller gets is "pin" for a PIN, or the user name given
                    // in the credentials.
                    item.Cancelled.TrySetResult(request.Op == SessionLockTrayRequest.PinOp ? "pin" : request.User!);
                    return Result(true, "cancelled: the computer stays unlocked");

                default:
                    return Result(false, "unknown request");
            }
        }
    }

    private static SessionLockTrayReply Result(bool ok, string detail) => new(SessionLockTrayReply.Result, Ok: ok, Detail: detail);

    /// <summary>True when <paramref name="task"/> finished within <paramref name="limit"/>.</summary>
    private async Task<bool> Within(Task task, TimeSpan limit, CancellationToken token)
    {
        // The delay runs on the broker's TimeProvider, so a test clock drives all three limits.
        var delay = Task.Delay(limit, time, token);
        var finished = await Task.WhenAny(task, delay).ConfigureAwait(false);
        // Cancellation ends the wait with an exception instead of a plain false.
        token.ThrowIfCancellationRequested();
        return ReferenceEquals(finished, task);
    }

    private sealed class Pending
    {
        public Pending(string id, int sessionId, bool lockMode, string? message, int seconds, Func<string?, bool> verifyPin)
        {
            Id = id; SessionId = sessionId; IsLock = lockMode; Message = message; Seconds = seconds; VerifyPin = verifyPin;
            // Continuations run asynchronously so the waiting caller does not resume inside Handle
            // while the gate is held.
            Collected = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Shown = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public string Id { get; }
        public int SessionId { get; }
        public bool IsLock { get; }
        public string? Message { get; }
        public int Seconds { get; }
        public Func<string?, bool> VerifyPin { get; }
        public int Tries { get; set; }
        public TaskCompletionSource Collected { get; }
        public TaskCompletionSource Done { get; }
        public TaskCompletionSource Shown { get; }
        public TaskCompletionSource<string> Cancelled { get; } // "pin" when a PIN answered the banner, the user named when credentials did
    }
}

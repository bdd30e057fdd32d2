using System.Text.Json;
using LansaVio.Core.Protocol;

namespace LansaVio.Agent;

public sealed partial class DeferredEnrollment
{
    /// <summary>
    /// Called once a cycle by the sensor. Starts an attempt at the waiting request when its back-off has passed, on a task
    /// of its own so the cycle never waits for the server. True once an attempt of this process has enrolled: the sensor
    /// then restarts with the link it saved.
    /// </summary>
    public bool Tick(DateTimeOffset now, CancellationToken token)
    {
        lock (gate)
        {
            if (running is { IsCompleted: false }) return false;
            if (enrolledHere) return true;
        }
        if (!File.Exists(pendingPath)) return false;
        Pending pending;
        try
        {
            pending = ReadPending();
        }
        catch (InvalidDataException exception)
        {
            Fail(now, null, exception.Message);
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Gone or locked between the look and the read: the next cycle looks again.
            log?.Write("the waiting enrollment request could not be read: " + exception.GetType().Name);
            return false;
        }
        // A link that answers this request was saved before the request could be removed: only the removal is left.
        if (EnrolledAfter(pending))
        {
            Complete(pending, now, quiet: true);
            return false;
        }
        if (now - pending.CreatedUtc > CodeLifetimeLimit)
        {
            Fail(now, pending, "the enrollment code is older than " +
                 CodeLifetimeLimit.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                 " days, longer than any code lives");
            return false;
        }
        lock (gate)
        {
            // A status of an earlier request does not hold this one back.
            if (status == null || status.PendingId != pending.Id)
            {
                status = new StatusRecord { PendingId = pending.Id, SensorId = pending.SensorId,
                                            Server = pending.Request.Server.ToString() };
            }
            if (status.NextAttemptUtc is { } next && now < next) return false;
            status.State = "pending";
            status.Attempts++;
            status.LastAttemptUtc = now;
            status.NextAttemptUtc = null;
        }
        SaveStatus();
        lock (gate)
        {
            // CancellationToken.None starts the task even when the token is cancelled already; the token reaches the
            // request itself.
            running = Task.Run(() => AttemptAsync(pending, now, token), CancellationToken.None);
        }
        return false;
    }

    /// <summary>One attempt: the request's key, the server's answer, and the files saved; a failure is retried or ends it.</summary>
    private async Task AttemptAsync(Pending pending, DateTimeOffset now, CancellationToken token)
    {
        try
        {
            PrivateFiles.CreateDirectory(privateDirectory);
            using var key = LoadOrCreateKey(EnrollingKeyPath(pending.SensorId));
            var result = await enroll(pending.Request, pending.SensorId, key, token).ConfigureAwait(false);
            Save(pending, result, key, now);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The sensor is stopping; the request stays and the next start tries again.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            var reason = TextRules.SafeText(exception.Message, 300);
            if (IsPermanent(exception)) Fail(time.GetUtcNow(), pending, reason);
            else Retry(time.GetUtcNow(), pending, reason);
        }
    }

    /// <summary>The progress record the service wrote last, or null when there is none or it cannot be read.</summary>
    private StatusRecord? LoadStatus()
    {
        try
        {
            if (!File.Exists(statusPath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(statusPath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Field(root, "schema") != StatusSchema) return null;
            return new StatusRecord
            {
                PendingId = Field(root, "pending_id"),
                State = Field(root, "state") ?? "pending",
                SensorId = Field(root, "sensor_id"),
                Server = Field(root, "server"),
                Attempts = root.TryGetProperty("attempts", out var attempts) && attempts.TryGetInt32(out var count)
                    ? count : 0,
                LastError = Field(root, "last_error"),
                LastAttemptUtc = OptionalTime(Field(root, "last_attempt_utc")),
                NextAttemptUtc = OptionalTime(Field(root, "next_attempt_utc")),
                EnrolledUtc = OptionalTime(Field(root, "enrolled_utc")),
                FailedUtc = OptionalTime(Field(root, "failed_utc")),
                FindingReported = root.TryGetProperty("finding_reported", out var reported) &&
                                  reported.ValueKind == JsonValueKind.True,
            };
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException
                                              or UnauthorizedAccessException or InvalidOperationException)
        {
            log?.Write("enrollment state not read, starting afresh: " + exception.GetType().Name);
            return null;
        }
    }
}

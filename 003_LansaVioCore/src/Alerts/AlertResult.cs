using System.Collections.Generic;

namespace LansaVio.Core.Alerts;

/// <summary>
/// The operator alert kinds; the queue stores this string.
/// </summary>
public static class AlertKinds
{
    /// <summary>
    /// These strings are stored in the queue, so renaming a value breaks alerts already queued
    /// under it.
    /// </summary>
    public const string Finding = "finding";
    public const string ServerDown = "server_down";
    public const string ServerUp = "server_up";
    public const string SensorSilent = "sensor_silent";
    public const string SensorBack = "sensor_back";
    public const string RestartPending = "restart_pending";
    public const string RestartSoon = "restart_soon";
    public const string RestartWindow = "restart_window";
    public const string Test = "test";

    /// <summary>
    /// The kinds treated as urgent: server and restart alerts and the test alert.
    /// </summary>
    public static readonly IReadOnlyList<string> Urgent =
    [
        ServerDown, ServerUp, RestartPending, RestartSoon, RestartWindow, Test,
    ];

    /// <summary>A delivery cycle combined a backlog that exceeded the rate limit.</summary>
    public const string Combined = "combined";

    /// <summary>
    /// A notice; in a combined alert it is neither counted as an alert nor has its host listed.
    /// </summary>
    public const string CapNotice = "cap_notice";
}

/// <summary>
/// Whether a channel delivery succeeded. A transient failure is the caller's retry.
/// </summary>
public enum AlertOutcome { Sent, Retry, Failed }

/// <summary>One delivery attempt's outcome plus detail for the diagnostic log.</summary>
public sealed record AlertResult(AlertOutcome Outcome, string? Detail = null)
{
    /// <summary>
    /// Sent has optional detail; Retry and Failed must say why for the diagnostic log.
    /// </summary>
    public static AlertResult Sent(string? detail = null) => new(AlertOutcome.Sent, detail);

    public static AlertResult Retry(string detail) => new(AlertOutcome.Retry, detail);

    public static AlertResult Failed(string detail) => new(AlertOutcome.Failed, detail);
}

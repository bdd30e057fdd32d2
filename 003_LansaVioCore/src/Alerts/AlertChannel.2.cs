using System.Threading;
using System.Threading.Tasks;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>
/// Retry keeps the alert for another attempt; Failed is final and will not succeed on repetition.
/// </summary>
public enum AlertOutcome { Sent, Retry, Failed }

/// <summary>One way of delivering an alert to a provider.</summary>
public interface IAlertChannel
{
    string Name { get; }

    Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token);
}

public enum NotificationDisposition { Review, Routine, Urgent }

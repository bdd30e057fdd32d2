using System.Threading;
using System.Threading.Tasks;
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

/// <summary>One way of delivering an alert to a provider.</summary>
public interface IAlertChannel
{
    string Name { get; }

    Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token);
}

using System.Diagnostics;
using System.Runtime.Versioning;
using LansaVio.Core.Model;

namespace LansaVio.Agent;

/// <summary>
/// The LansaVio event log (Event Viewer: Applications and Services Logs, LansaVio), where the findings this PC keeps are
/// also written, as source LansaVio. The installer registers the log and its source.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEventLog : IDisposable
{
    /// <summary>The most characters Windows takes in one event's text.</summary>
    private const int MaxMessageLength = 31839;

    private readonly EventLog eventLog;

    /// <summary>Opens the log; a log that is not registered throws, so the caller keeps findings in the file only.</summary>
    public WindowsEventLog()
    {
        if (!EventLog.Exists(LocalFindingsLog.EventLogName))
        {
            // ERROR_FILE_NOT_FOUND, as the event log service reports a log it does not have.
            throw new System.ComponentModel.Win32Exception(2,
                "the " + LocalFindingsLog.EventLogName + " event log is not registered (lansavio-agent install registers it)");
        }

        eventLog = new EventLog(LocalFindingsLog.EventLogName, ".", LocalFindingsLog.EventLogName);
    }

    /// <summary>Writes one event: Information up to low, Warning for medium, Error from high on.</summary>
    public void Write(int eventId, Severity severity, string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var type = severity switch
        {
            >= Severity.High => EventLogEntryType.Error,
            Severity.Medium => EventLogEntryType.Warning,
            _ => EventLogEntryType.Information,
        };
        eventLog.WriteEntry(message.Length <= MaxMessageLength ? message : message[..MaxMessageLength], type, eventId);
    }

    public void Dispose() => eventLog.Dispose();
}

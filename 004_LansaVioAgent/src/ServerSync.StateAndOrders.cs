using System.Text.Json;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Feeds;

namespace LansaVio.Agent;

public sealed partial class ServerSync
{
    /// <summary>
    /// Reads back what the last run saved in <see cref="StateFileName"/>: the last good sync, the last
    /// error, the sync count, the licence the agent speaks for and the list version the server
    /// reported. A missing file starts fresh; a damaged one is noted and starts fresh too. No next
    /// attempt is restored, so the first tick after a start always syncs.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(statePath))
                return;
            using var document = JsonDocument.Parse(File.ReadAllBytes(statePath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "schema") != StateSchema)
            {
                log?.Write("sync state not read: " + StateFileName + " is not a " + StateSchema + " document");
                return;
            }
            lock (gate)
            {
                lastOk = Time(root, "last_ok_utc");
                lastError = Text(root, "last_error");
                syncs = root.TryGetProperty("syncs", out var count) && JsonNumbers.TryInt64(count, out var number) && number >= 0
                    ? number : 0;
                licenseId = Text(root, "license_id") is { } id && SensorSync.IsLicenseId(id) ? id : null;
                licenseOutcome = Text(root, "license_outcome");
                serverListVersion = root.TryGetProperty("server_list_version", out var listed)
                    && JsonNumbers.TryInt64(listed, out var version) ? version : null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or FormatException)
        {
            log?.Write("sync state not read: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// The server's orders from one good sync: its address list goes to the store that applies it,
    /// its fleet addresses replace the ones held, and a quarantine window it set that has closed
    /// by the sync's start releases the quarantine it asked for.
    /// </summary>
    private void ApplyServerControl(SensorSyncResult result, DateTimeOffset started)
    {
        if (result.AddressList is { } list && addresses is not null)
            addresses.Store(ServerAddressListFormat.Format(list), "sync");
        if (result.FleetAddresses is { } fleet)
            fleetAddresses = fleet.ToArray();
        lock (gate)
        {
            if (quarantineUntil is not { } until)
                return;
            quarantineReleased = until <= started;
            if (quarantineReleased)
                quarantineUntil = null;
        }
    }
}

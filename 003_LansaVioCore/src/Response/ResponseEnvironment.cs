namespace LansaVio.Core.Response;

/// <summary>
/// Facts about the host that the response engine's exemptions read: the addresses of signed-in
/// administrators, of the sensor fleet and of this host.
/// </summary>
public sealed class ResponseEnvironment
{
    public static ResponseEnvironment Default { get; } = new();

    public Func<IReadOnlyCollection<string>> AdminSessions { get; init; } = HostAddresses.AdminSessions;

    public Func<IReadOnlyCollection<string>> FleetAddresses { get; init; } = () => [];

    public Func<IReadOnlyCollection<string>> LocalAddresses { get; init; } = HostAddresses.Local;
}

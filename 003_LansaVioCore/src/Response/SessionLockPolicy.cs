using System.Text.Json;

namespace LansaVio.Core.Response;

// HELPER-FILL: members declared for the build; bodies marked NotImplementedException are to be written.
/// <summary>The server-set policy for locking a signed-in session when a decoy is touched.</summary>
public sealed record SessionLockPolicy
{
    public static SessionLockPolicy Off { get; } = new();
    public static TimeSpan MaxAge => throw new NotImplementedException();
    public static TimeSpan Cooldown => throw new NotImplementedException();
    public static TimeSpan BannerTime => throw new NotImplementedException();
    public bool Enabled { get; init; }
    public bool StandDown { get; init; }
    public DateTimeOffset ConfirmedUtc { get; init; } = DateTimeOffset.MinValue;
    public IReadOnlyCollection<string> NeverLock { get; init; } = [];
    public string? CancelPinHash { get; init; }
    public TimeSpan IdleAfter { get; init; }
    public static SessionLockPolicy FromJson(JsonElement element, DateTimeOffset serverTime) => throw new NotImplementedException();
    public bool VerifyPin(string pin) => throw new NotImplementedException();
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Deception;

namespace LansaVio.Core.Response;

// The session_lock member of the server's sync answer:
//
//   "session_lock": {
//     "enabled": true,
//     "stand_down": false,
//     "never_lock": ["administrator", "backup-operator"],
//     "cancel_pin_hash": "pbkdf2-sha256:100000:<salt, hex>:<hash, hex>",
//     "idle_after_seconds": 300
//   }
//
// The server's time of the answer is when the policy was confirmed.
/// <summary>The server-set policy for locking a signed-in session when a decoy is touched.</summary>
public sealed record SessionLockPolicy
{
    private const string PinHashScheme = "pbkdf2-sha256";

    /// <summary>The owner's input idle time after which a console counts as left alone, when the
    /// server does not say.</summary>
    private static readonly TimeSpan DefaultIdleAfter = TimeSpan.FromMinutes(5);

    /// <summary>No session is ever locked.</summary>
    public static SessionLockPolicy Off { get; } = new();

    /// <summary>How long a confirmed policy may be acted on before the server is asked again.</summary>
    public static TimeSpan MaxAge => TimeSpan.FromHours(1);

    /// <summary>After the owner unlocked a console LansaVio locked, how long nothing is locked
    /// automatically.</summary>
    public static TimeSpan Cooldown => TimeSpan.FromHours(1);

    /// <summary>How long the warning banner stands before the console is locked.</summary>
    public static TimeSpan BannerTime => TimeSpan.FromSeconds(30);

    public bool Enabled { get; init; }

    /// <summary>The server told the sensor to act on nothing for now.</summary>
    public bool StandDown { get; init; }

    /// <summary>When the server last confirmed the policy; <see cref="DateTimeOffset.MinValue"/> for never.</summary>
    public DateTimeOffset ConfirmedUtc { get; init; } = DateTimeOffset.MinValue;

    /// <summary>Accounts never locked or signed off, normalised as decoy accounts are.</summary>
    public IReadOnlyCollection<string> NeverLock { get; init; } = [];

    /// <summary>The hash of the PIN that cancels a banner, or <see langword="null"/> when no PIN does.</summary>
    public string? CancelPinHash { get; init; }

    /// <summary>A console whose owner gave input more recently than this is never locked.</summary>
    public TimeSpan IdleAfter { get; init; }

    /// <summary>
    /// The policy as the server sent it, confirmed at <paramref name="serverTime"/>. A value of
    /// the wrong kind is an <see cref="ArgumentException"/>; keys a newer server adds are passed
    /// over, as the rest of the sync answer's are.
    /// </summary>
    public static SessionLockPolicy FromJson(JsonElement element, DateTimeOffset serverTime)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("session_lock must be an object");
        var enabled = element.TryGetProperty("enabled", out var enabledValue) && Boolean(enabledValue, "session_lock.enabled");
        var standDown = element.TryGetProperty("stand_down", out var standDownValue) && Boolean(standDownValue, "session_lock.stand_down");

        var neverLock = new HashSet<string>(StringComparer.Ordinal);
        if (element.TryGetProperty("never_lock", out var neverLockValue) && neverLockValue.ValueKind != JsonValueKind.Null)
        {
            if (neverLockValue.ValueKind != JsonValueKind.Array || neverLockValue.GetArrayLength() > 256)
                throw new ArgumentException("session_lock.never_lock must be a list of at most 256 account names");
            foreach (var item in neverLockValue.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    throw new ArgumentException("session_lock.never_lock holds something that is not an account name");
                neverLock.Add(DecoyAccounts.Normalize(item.GetString()!));
            }
        }

        string? pinHash = null;
        if (element.TryGetProperty("cancel_pin_hash", out var cancelPinHashValue) && cancelPinHashValue.ValueKind != JsonValueKind.Null)
        {
            pinHash = cancelPinHashValue.ValueKind == JsonValueKind.String ? cancelPinHashValue.GetString() : null;
            if (pinHash is null || ReadPinHash(pinHash) is null)
                throw new ArgumentException("session_lock.cancel_pin_hash must be " + PinHashScheme + ":<iterations>:<salt>:<hash> in hex");
        }

        var idleAfter = DefaultIdleAfter;
        if (element.TryGetProperty("idle_after_seconds", out var idleValue))
        {
            if (idleValue.ValueKind != JsonValueKind.Number || !idleValue.TryGetInt32(out var seconds) || seconds is < 0 or > 86400)
                throw new ArgumentException("session_lock.idle_after_seconds must be a whole number from 0 to 86400");
            idleAfter = TimeSpan.FromSeconds(seconds);
        }

        return new SessionLockPolicy
        {
            Enabled = enabled,
            StandDown = standDown,
            ConfirmedUtc = serverTime,
            NeverLock = neverLock,
            CancelPinHash = pinHash,
            IdleAfter = idleAfter,
        };
    }

    /// <summary>Whether <paramref name="pin"/> is the cancel PIN; false when the policy sets none.</summary>
    public bool VerifyPin(string pin)
    {
        if (string.IsNullOrEmpty(pin) || CancelPinHash is null || ReadPinHash(CancelPinHash) is not { } stored)
            return false;
        var typed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), stored.Salt, stored.Iterations,
            HashAlgorithmName.SHA256, stored.Hash.Length);
        return CryptographicOperations.FixedTimeEquals(typed, stored.Hash);
    }

    /// <summary>The parts of a PIN hash, or <see langword="null"/> when it is not one: between 10,000
    /// and 10,000,000 iterations, a salt of 16 to 64 bytes and a hash of 32.</summary>
    private static (int Iterations, byte[] Salt, byte[] Hash)? ReadPinHash(string text)
    {
        var parts = text.Split(':');
        if (parts.Length != 4 || parts[0] != PinHashScheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
            || iterations is < 10_000 or > 10_000_000
            || parts[2].Length is < 32 or > 128 || parts[3].Length != 64)
            return null;
        try
        {
            return (iterations, Convert.FromHexString(parts[2]), Convert.FromHexString(parts[3]));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static bool Boolean(JsonElement value, string name) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new ArgumentException($"{name} must be true or false"),
    };
}

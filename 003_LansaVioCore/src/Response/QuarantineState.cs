using System.Text.Json;
using System.Text.Json.Serialization;

namespace LansaVio.Core.Response;

/// <summary>
/// The expiry of a quarantine: when it lifts, why it started, and who by. It is
/// persisted so a restart of lansaviod does not silently lift it — the kernel table
/// survives the restart, and the timer has to survive with it.
/// </summary>
/// <param name="UntilUtc">The instant in which the quarantine lifts on its own.</param>
/// <param name="Reason">The trigger, for the companion and the audit.</param>
/// <param name="By">What requested it.</param>
public sealed record QuarantineState(DateTimeOffset UntilUtc, string Reason, string By)
{
    /// <summary>
    /// With snake_case names the file holds until_utc, reason and by; renaming a property changes
    /// the key and makes older files read as empty.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    /// <summary>Where the state of <paramref name="stateDirectory"/> lives.</summary>
    public static string PathIn(string stateDirectory) =>
        Path.Combine(stateDirectory, "response", "quarantine.json");

    /// <summary>
    /// Reads the persisted quarantine, or <see langword="null"/> when there is none.
    /// A corrupt or unreadable state also reads as none: better to lift a quarantine
    /// the operator can re-assert than to crash on every startup.
    /// </summary>
    public static QuarantineState? Load(string stateDirectory)
    {
        try
        {
            var path = PathIn(stateDirectory);
            // A file holding the JSON literal null also deserializes to null, which reads as "no
            // quarantine".
            return File.Exists(path)
                ? JsonSerializer.Deserialize<QuarantineState>(File.ReadAllBytes(path), Json)
                : null;
        }
        catch (Exception e) when (
            e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Persists this state.</summary>
    public void Save(string stateDirectory)
    {
        var path = PathIn(stateDirectory);
        // Creates the "response" subdirectory on first save; the null-forgiving operator holds
        // because PathIn always adds a file name.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The write replaces the whole file in place, and exceptions are not caught here, unlike
        // Load.
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }

    /// <summary>
    /// Removes the persisted state — the kernel table is gone, so a restart must not
    /// bring a timer back.
    /// </summary>
    public static void Clear(string stateDirectory)
    {
        var path = PathIn(stateDirectory);
        // A missing file is already the desired state, so clearing twice is harmless.
        if (File.Exists(path))
            File.Delete(path);
    }
}

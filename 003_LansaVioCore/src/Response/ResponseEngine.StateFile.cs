using System.Text.Json;

namespace LansaVio.Core.Response;

public sealed partial class ResponseEngine
{
    /// <summary>
    /// The saved block set. A missing file is a first start: nothing is in force. A file that
    /// cannot be read or parsed is damaged: the engine starts empty and the first pass asks the
    /// executor to clean up whatever rules of ours the firewall still holds.
    /// </summary>
    private static (StoredState State, bool Damaged) Load(string path)
    {
        if (!File.Exists(path))
            return (new StoredState(), false);
        try
        {
            StoredState? loaded = JsonSerializer.Deserialize<StoredState>(File.ReadAllBytes(path), StateJson);
            if (loaded is null)
                return (new StoredState(), true);
            // A null list or map in a hand-edited file reads as empty, and the map is rebuilt with
            // the ordinal comparer the engine keys addresses with.
            loaded.Blocks ??= new();
            loaded.Offenders = new(loaded.Offenders ?? new(), StringComparer.Ordinal);
            return (loaded, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return (new StoredState(), true);
        }
    }
}

namespace LansaVio.Agent;

public sealed partial class SensorLoop
{
    /// <summary>
    /// Writes the whole content to a temporary file beside <paramref name="path"/> and moves it over
    /// the target, so a reader sees the old file or the new one, never a half-written one.
    /// </summary>
    private static void AtomicWrite(string path, byte[] content)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }
}

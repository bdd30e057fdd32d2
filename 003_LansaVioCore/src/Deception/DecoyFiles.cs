namespace LansaVio.Core.Deception;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;

/// <summary>
/// The bait files (see <see cref="DecoySettings.Files"/>): a few files in the decoy folder that look
/// like an IT department's saved logins and backup key. Nothing legitimate opens them, so an open is
/// reported with the program and the account behind it, and a change (ransomware encrypting the
/// folder, or someone covering tracks) more seriously still.
/// </summary>
/// <remarks>
/// The files are planted here with fresh random secrets, and planted again when one is deleted or
/// changed; what was planted is kept in the state folder, so a change is found even while no watch
/// runs. The accesses come from the platform's watch (fanotify on Linux, the object-access audit on
/// Windows), and the sensor's own test read of a bait file proves that watch reports.
/// </remarks>
public sealed class DecoyFiles
{
    /// <summary>The category of an open of a bait file.</summary>
    internal const string Category = "deception.decoy_file";

    /// <summary>The category of a change to a bait file, or its deletion.</summary>
    internal const string ChangedCategory = "deception.decoy_file_changed";

    /// <summary>How long the same finding is left alone after it was reported.</summary>
    internal static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

    private const string StateSchema = "lansavio.decoy-files.v1";

    private const int MaxRemembered = 4096;

    // The bait, by file name.
    private static readonly string[] Names = ["passwords.txt", "vpn-accounts.csv", "backup-encryption-key.txt"];

    private readonly string directory;
    private readonly string statePath;
    private readonly IReadOnlyList<string> ignorePrograms;
    private readonly StringComparison comparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private readonly Dictionary<string, Planted> planted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
    private DateTimeOffset? selfTestAt;
    private DateTimeOffset? lastCheck;
    private bool verified;
    private string? error;
    private long accesses;
    private long ignored;
    private long reports;

    /// <param name="directory">The decoy folder.</param>
    /// <param name="stateDirectory">The sensor's state folder, where what was planted is kept.</param>
    /// <param name="ignorePrograms">Full paths of programs whose opens are expected (a backup tool).</param>
    public DecoyFiles(string directory, string stateDirectory, IReadOnlyList<string> ignorePrograms)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        ArgumentNullException.ThrowIfNull(ignorePrograms);
        this.directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        statePath = Path.Combine(stateDirectory, "decoy-files.json");
        this.ignorePrograms = ignorePrograms;
        Paths = Names.Select(name => Path.Combine(this.directory, name)).ToArray();
        LoadState();
    }

    /// <summary>The bait files, full paths.</summary>
    public IReadOnlyList<string> Paths { get; }

    /// <summary>
    /// Plants every bait file that is missing and plants again every one that was changed, each
    /// change or deletion of a file planted before being a finding.
    /// </summary>
    /// <param name="now">The time of the check.</param>
    /// <param name="lostRegistrations">The files that are new on disk, which a watch must register again.</param>
    public IReadOnlyList<Detection> Check(DateTimeOffset now, out IReadOnlyList<string> lostRegistrations)
    {
        var detections = new List<Detection>();
        var lost = new List<string>();
        string? problem = null;
        bool dirty = false;
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            problem = "the decoy folder " + directory + " cannot be made: " + exception.Message;
        }

        foreach (string path in problem is null ? Paths : [])
        {
            string name = Path.GetFileName(path);
            try
            {
                var file = new FileInfo(path);
                bool known = planted.TryGetValue(name, out Planted? before);
                if (file.Exists && !known)
                {
                    // A bait file planted before the state was kept (or by an earlier install) is
                    // taken as it is.
                    planted[name] = new Planted(Hash(path), file.Length, file.LastWriteTimeUtc.Ticks);
                    dirty = true;
                    continue;
                }

                if (file.Exists && file.Length == before!.Length && file.LastWriteTimeUtc.Ticks == before.Ticks)
                {
                    continue;
                }

                if (file.Exists && Hash(path) == before!.Sha256)
                {
                    // Touched, not changed: only the time moved.
                    planted[name] = before with { Ticks = file.LastWriteTimeUtc.Ticks };
                    dirty = true;
                    continue;
                }

                if (known && Changed(path, now, null, file.Exists ? "was changed" : "was deleted") is { } detection)
                {
                    detections.Add(detection);
                }

                Plant(path, name);
                lost.Add(path);
                dirty = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problem ??= "bait file " + path + ": " + exception.Message;
            }
        }

        if (dirty)
        {
            problem ??= SaveState();
        }

        error = problem;
        lastCheck = now;
        lostRegistrations = lost;
        return detections;
    }

    /// <summary>
    /// The finding one access to the decoy folder is, or null: the sensor's own reads (which prove
    /// the watch, see <see cref="SelfTest"/>), ignored programs, paths outside the folder and
    /// repeats within <see cref="RepeatAfter"/> are none.
    /// </summary>
    public Detection? Observe(DecoyFileAccess access)
    {
        string path = access.Path;
        if (!path.StartsWith(Path.EndsInDirectorySeparator(directory) ? directory : directory + Path.DirectorySeparatorChar, comparison))
        {
            return null;
        }

        if (access.ProcessId == Environment.ProcessId)
        {
            // Any read of the sensor's own that the watch reports after the test started proves
            // it; the few seconds cover a log's timestamp rounding.
            if (selfTestAt is { } started && access.At >= started - TimeSpan.FromSeconds(5))
            {
                verified = true;
            }

            return null;
        }

        string program = access.Program ?? "";
        if (ignorePrograms.Any(ignore => string.Equals(ignore, program, comparison)))
        {
            ignored++;
            return null;
        }

        accesses++;
        if (access.Changed)
        {
            return Changed(path, access.At, access, "was changed by " + Who(access));
        }

        if (!Due("open:" + program, access.At))
        {
            return null;
        }

        reports++;
        return new Detection(Category, Severity.High,
            $"{Who(access)} opened the bait file {path}. Nothing legitimate opens it: something on this machine is "
                + "looking for saved passwords to steal.",
            evidence: Evidence(path, access), observedAt: Detection.FormatTimestamp(access.At));
    }

    /// <summary>
    /// The sensor reads a bait file itself; once the watch reports that read (see
    /// <see cref="Observe"/>), the status says the bait files are verified.
    /// </summary>
    public void SelfTest(DateTimeOffset now)
    {
        selfTestAt = now;
        verified = false;
        string? path = Paths.FirstOrDefault(File.Exists);
        if (path is null)
        {
            error ??= "self-test: no bait file in " + directory;
            return;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.ReadByte();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error ??= "self-test: " + exception.Message;
        }
    }

    /// <summary>The bait files' part of the status file.</summary>
    /// <param name="watchText">How the accesses are watched, as the loop describes it.</param>
    public object Status(string watchText) => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["directory"] = directory,
        ["files"] = Paths.Count(File.Exists),
        ["watch"] = watchText,
        ["verified"] = verified,
        ["self_test_utc"] = Iso(selfTestAt),
        ["last_check_utc"] = Iso(lastCheck),
        ["accesses"] = accesses,
        ["ignored"] = ignored,
        ["reported"] = reports,
        ["error"] = error,
    };

    // A change is reported once per file per window, whether the watch or the check saw it first.
    private Detection? Changed(string path, DateTimeOffset at, DecoyFileAccess? access, string what)
    {
        if (!Due("change:" + path, at))
        {
            return null;
        }

        reports++;
        return new Detection(ChangedCategory, Severity.Critical,
            $"The bait file {path} {what}. Nothing legitimate writes to it: ransomware encrypting this machine's "
                + "files does this, or someone covering their tracks.",
            evidence: Evidence(path, access), observedAt: Detection.FormatTimestamp(at));
    }

    private bool Due(string key, DateTimeOffset at)
    {
        // A time before the stored one (a clock change) does not hold the finding back.
        if (reported.TryGetValue(key, out var before) && at - before < RepeatAfter && at >= before)
        {
            return false;
        }

        if (reported.Count >= MaxRemembered)
        {
            reported.Clear();
        }

        reported[key] = at;
        return true;
    }

    private static Dictionary<string, object> Evidence(string path, DecoyFileAccess? access)
    {
        var evidence = new Dictionary<string, object>(StringComparer.Ordinal) { ["file"] = path };
        if (access is { } seen)
        {
            evidence["program"] = seen.Program ?? "";
            evidence["user"] = seen.User ?? "";
            evidence["pid"] = seen.ProcessId;
            evidence["changed"] = seen.Changed;
        }

        return evidence;
    }

    private static string Who(DecoyFileAccess access)
    {
        string name = Path.GetFileName((access.Program ?? "").Replace('\\', '/'));
        return (name.Length > 0 ? name : "A program") + " (process "
            + access.ProcessId.ToString(CultureInfo.InvariantCulture)
            + (string.IsNullOrEmpty(access.User) ? "" : ", account " + access.User) + ")";
    }

    // A new file (a new inode, which a watch must mark again) with fresh secrets, readable by all.
    private void Plant(string path, string name)
    {
        byte[] content = Encoding.UTF8.GetBytes(Content(name));
        File.Delete(path);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        }

        using (var stream = new FileStream(path, options))
        {
            stream.Write(content);
        }

        var file = new FileInfo(path);
        planted[name] = new Planted(Convert.ToHexStringLower(SHA256.HashData(content)), file.Length, file.LastWriteTimeUtc.Ticks);
    }

    private static string Content(string name) => name switch
    {
        "passwords.txt" =>
            "IT service accounts - keep offline\n\nhost            user        password\n"
            + $"{DecoySettings.HoneyCredentialAlias,-16}{DecoySettings.HoneyCredentialUser,-12}{Secret(16)}\n"
            + $"{"sql01",-16}{"sa",-12}{Secret(16)}\n"
            + $"{"vpn",-16}{"it_admin",-12}{Secret(16)}\n",
        "vpn-accounts.csv" =>
            "user,password,group\n"
            + $"vpn_admin,{Secret(14)},admins\nsupport,{Secret(12)},helpdesk\nbackup,{Secret(12)},operators\n",
        _ =>
            $"Backup encryption key ({DecoySettings.HoneyCredentialAlias}, all repositories)\n"
            + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + "\n",
    };

    private static string Secret(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#%+", length);

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string? Iso(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // What was planted, for this folder only: a state written for another folder is not this one's.
    private void LoadState()
    {
        try
        {
            if (!File.Exists(statePath))
            {
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(statePath));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String || schema.GetString() != StateSchema
                || !root.TryGetProperty("directory", out var folder) || folder.ValueKind != JsonValueKind.String
                || !string.Equals(folder.GetString(), directory, comparison)
                || !root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (JsonProperty file in files.EnumerateObject())
            {
                if (Names.Contains(file.Name, StringComparer.Ordinal) && file.Value.ValueKind == JsonValueKind.Object
                    && file.Value.TryGetProperty("sha256", out var sha) && sha.ValueKind == JsonValueKind.String
                    && file.Value.TryGetProperty("length", out var length) && length.TryGetInt64(out long bytes)
                    && file.Value.TryGetProperty("modified_ticks", out var ticks) && ticks.TryGetInt64(out long modified))
                {
                    planted[file.Name] = new Planted(sha.GetString()!, bytes, modified);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            // An unreadable state only means the files on disk are taken as they are.
            planted.Clear();
        }
    }

    private string? SaveState()
    {
        var document = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["schema"] = StateSchema,
            ["directory"] = directory,
            ["files"] = planted.ToDictionary(pair => pair.Key, pair => new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["sha256"] = pair.Value.Sha256, ["length"] = pair.Value.Length, ["modified_ticks"] = pair.Value.Ticks,
            }),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            string temporary = statePath + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(document));
            File.Move(temporary, statePath, overwrite: true);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "the bait file state " + statePath + " cannot be written: " + exception.Message;
        }
    }

    private sealed record Planted(string Sha256, long Length, long Ticks);
}

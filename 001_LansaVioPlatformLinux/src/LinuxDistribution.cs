using System.Text;

namespace LansaVio.Platform.Linux;

/// <summary>A parsed <c>os-release</c> identity.</summary>
/// <remarks>
/// The file is the one the freedesktop specification defines for telling
/// distributions apart. Only identity fields are kept: none of
/// <c>HOME_URL</c>, <c>BUG_REPORT_URL</c> and their siblings gets out of
/// this assessment.
/// </remarks>
public sealed record LinuxDistribution(string Id, string? VersionId, string Name,
    IReadOnlyList<string> Like, string Family)
{
    /// <summary>Debian, Ubuntu and the derivatives that inherit from them.</summary>
    public const string DebianFamily = "debian";

    /// <summary>Red Hat Enterprise Linux and its descendants.</summary>
    public const string RhelFamily = "rhel";

    /// <summary>openSUSE and SUSE Linux Enterprise.</summary>
    public const string SuseFamily = "suse";

    /// <summary>A real distribution that inherits from none of the above.</summary>
    public const string OtherFamily = "other";

    /// <summary>No identification data was found.</summary>
    public const string UnknownFamily = "unknown";

    /// <summary>
    /// Read cap; anything beyond 64 KiB of the file is ignored.
    /// </summary>
    private const int MaxFileBytes = 64 * 1024;
    private static readonly HashSet<string> DebianIds = new(StringComparer.Ordinal)
    { "debian", "ubuntu" };
    /// <summary>
    /// Matched case-sensitively, so identifiers must be lowercased before lookup, as Parse does.
    /// </summary>
    private static readonly HashSet<string> RhelIds = new(StringComparer.Ordinal)
    { "rhel", "centos", "fedora", "rocky", "almalinux", "ol", "amzn", "eurolinux", "circle", "navy" };
    private static readonly HashSet<string> SuseIds = new(StringComparer.Ordinal)
    { "suse", "sles", "sled", "sles_sap", "sle-micro" };

    /// <summary>The value reported when nothing could be read.</summary>
    public static LinuxDistribution Unknown { get; } = new("linux", null, "Linux",
        Array.Empty<string>(), UnknownFamily);

    /// <summary>Reads the distribution description from the machine being
    /// assessed. <see cref="Unknown"/> when neither standard location
    /// yields a readable file.</summary>
    public static LinuxDistribution Read(LinuxSourceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // /etc takes precedence; /usr/lib is the fallback location. The first file that exists and
        // reads wins, even if it parses to nothing.
        foreach (var candidate in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            try
            {
                // Maps the path onto the assessed host's root, which may differ from this
                // process's.
                var path = settings.HostPath(candidate);
                if (!File.Exists(path)) continue;
                // Openable and readable while unrelated processes keep it open.
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, 1, FileOptions.None);
                var bytes = new byte[MaxFileBytes];
                var read = 0;
                // Reads repeat until the cap or end of file, since one Read may return fewer bytes
                // than asked.
                for (int n; read < bytes.Length
                    && (n = file.Read(bytes, read, bytes.Length - read)) > 0; read += n) { }
                // A multi-byte character cut at the 64 KiB boundary decodes as a replacement
                // character.
                return Parse(Encoding.UTF8.GetString(bytes, 0, read));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return Unknown;
    }

    /// <summary>Parses the contents of an <c>os-release</c> file. Never throws.</summary>
    public static LinuxDistribution Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting on '\n' leaves '\r' on CRLF lines; Trim removes it.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var separator = line.IndexOf('=', StringComparison.Ordinal);
            // Lines without '=' or with an empty key are skipped.
            if (separator < 1) continue;
            // Later assignments of the same key replace earlier ones.
            values[line[..separator].Trim()] = Unquote(line[(separator + 1)..].Trim());
        }
        var id = Clean(values.GetValueOrDefault("ID"), 64)?.ToLowerInvariant();
        // Keys present but no usable ID: a real but unidentified system, so family "other" instead
        // of "unknown". An empty or comment-only file stays Unknown.
        if (id == null)
            return values.Count == 0
                ? Unknown
                : Unknown with
                {
                    Family = OtherFamily,
                    Name = Clean(values.GetValueOrDefault("PRETTY_NAME"), 128) ?? "Linux",
                };
        var like = (Clean(values.GetValueOrDefault("ID_LIKE"), 128) ?? string.Empty)
            .ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8).ToArray();
        var pretty = Clean(values.GetValueOrDefault("PRETTY_NAME"), 128)
            ?? Clean(values.GetValueOrDefault("NAME"), 128) ?? id;
        return new LinuxDistribution(id, Clean(values.GetValueOrDefault("VERSION_ID"), 32),
            pretty, like, FamilyOf(id, like));
    }

    /// <summary>The standard interface family of a distribution identifier,
    /// consulting <c>ID_LIKE</c> when the distribution is a derivative. The
    /// identifier itself is checked first so a derivative that declares no
    /// lineage of its own is still recognised.</summary>
    public static string FamilyOf(string id, IReadOnlyList<string> like)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(like);
        // Order matters: the own ID is checked before ID_LIKE, and the first match wins; e.g. ID
        // "linuxmint" with ID_LIKE "ubuntu debian" gives debian.
        foreach (var candidate in like.Prepend(id))
        {
            if (DebianIds.Contains(candidate)) return DebianFamily;
            if (RhelIds.Contains(candidate)) return RhelFamily;
            // Covers openSUSE's prefixed IDs such as "opensuse-leap" and "opensuse-tumbleweed".
            if (SuseIds.Contains(candidate) || candidate.StartsWith("opensuse", StringComparison.Ordinal))
                return SuseFamily;
        }
        return OtherFamily;
    }

    /// <summary>
    /// Sorted keys give a stable field order in status output.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ToStatus() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["id"] = Id, ["version_id"] = VersionId, ["name"] = Name,
        ["like"] = Like.ToArray(), ["family"] = Family,
    };

    private static string Unquote(string value)
    {
        // Single-quoted values are taken literally, with no escape handling.
        if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'') return value[1..^1];
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            // Double quotes honour backslash for the characters that POSIX reserves.
            var inner = value[1..^1];
            var text = new StringBuilder(inner.Length);
            for (var index = 0; index < inner.Length; index++)
            {
                // A backslash before any other character is kept as written; a trailing lone
                // backslash is kept too.
                if (inner[index] == '\\' && index + 1 < inner.Length && inner[index + 1] is '"' or '$' or '`' or '\\')
                    index++;
                text.Append(inner[index]);
            }
            return text.ToString();
        }
        return value;
    }

    private static string? Clean(string? value, int maximum)
    {
        if (value == null) return null;
        // Control characters are removed before trimming and truncating, so a value consisting
        // only of them becomes null.
        var cleaned = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (cleaned.Length > maximum) cleaned = cleaned[..maximum];
        return cleaned.Length == 0 ? null : cleaned;
    }
}

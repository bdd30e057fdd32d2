/*
 * Reads, checks, edits and writes an admin-owned JSON policy that lists programs to isolate, each
 * with an id, an absolute .exe path and a SHA-256. Parse and With both end in Validated, which
 * enforces the entry limit and keeps ids and program paths unique; ToJson writes the same shape
 * back with its keys sorted. While parsing, every program path goes through
 * IsolatedProgramPath.SyntaxRefusal. Refusal adds disk checks through an injected attribute probe,
 * and AttributesOf and Sha256Of do the real file I/O. A broken rule in Parse throws a
 * FormatException, and the path checks return a reason string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Response;

/// <summary>Application isolation policy. The policy file is owned by admins; the agent acts only on isolated. Versioned, bounded and strict where humans edit it: an unreadable policy blocks nothing instead of blocking by mistake.</summary>
public sealed record ApplicationIsolationPolicy(IReadOnlyList<IsolatedApplication> Applications)
{
    public const int CurrentVersion = 1;
    public const int MaxApplications = 16;
    public const int MaxBytes = 16 * 1024;

    /// <summary>
    /// An id has 1 to 48 characters: a lowercase letter or digit first, then up to 47 letters,
    /// digits or dashes. So "app-1" matches, but "-app" and "App" do not.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9-]{0,47}$", RegexOptions.CultureInvariant);
    private static readonly Regex HashPattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>The powerless default: not one program isolated.</summary>
    public static ApplicationIsolationPolicy Empty { get; } = new(Array.Empty<IsolatedApplication>());

    public static bool IsId(string? id) => id != null && IdPattern.IsMatch(id);

    /// <summary>
    /// Uses ordinal string equality and returns null when no entry has the id.
    /// </summary>
    public IsolatedApplication? Find(string id) => Applications.FirstOrDefault(application => application.Id == id);

    /// <returns>The policy with <paramref name="application"/> added or replacing its id.</returns>
    public ApplicationIsolationPolicy With(IsolatedApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Any entry with the same id is dropped before the new one is appended, so With replaces
        // it instead of failing the duplicate-id check. Sorting ordinally by id keeps the list and
        // the output bytes stable. Validated still throws when this would make 17 entries or when
        // another id already holds the same program.
        return Validated(Applications.Where(existing => existing.Id != application.Id).Append(application)
            .OrderBy(a => a.Id, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Needs no Validated, since removing entries cannot raise the count or create a duplicate. An
    /// unknown id returns an equal list, and the existing order is kept.
    /// </summary>
    public ApplicationIsolationPolicy Without(string id) =>
        new(Applications.Where(application => application.Id != id).ToArray());

    public byte[] ToJson()
    {
        // Sorted dictionaries with ordinal keys fix the key order ("applications" before
        // "version"; then "id", "program", "sha256"), so equal policies serialize to identical
        // bytes.
        SortedDictionary<string, object> root = new(StringComparer.Ordinal)
        {
            ["version"] = CurrentVersion,
            ["applications"] = Applications.Select(application => new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["id"] = application.Id,
                ["program"] = application.Program,
                ["sha256"] = application.Sha256
            }).ToArray()
        };
        // Encoding.UTF8.GetBytes emits no byte-order mark; a final newline is appended.
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }

    /// <exception cref="FormatException">The file is empty, not JSON, too large, or carries an unknown version, id or field.</exception>
    public static ApplicationIsolationPolicy Parse(ReadOnlySpan<byte> json)
    {
        // The size is checked before parsing, so input above 16384 bytes never reaches the JSON
        // reader.
        if (json.Length == 0 || json.Length > MaxBytes)
            throw new FormatException("the isolation policy is empty or larger than " + MaxBytes + " bytes");
        JsonDocument parsed;
        // The expected shape nests three levels (object, array, object). Anything deeper than four
        // throws JsonException and is reported as not JSON.
        try { parsed = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 4 }); }
        catch (JsonException) { throw new FormatException("the isolation policy is not JSON"); }
        using JsonDocument document = parsed;
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("the isolation policy must be a JSON object");
        int? version = null;
        List<IsolatedApplication>? applications = null;
        foreach (JsonProperty property in root.EnumerateObject())
        {
            switch (property.Name)
            {
                // The "when version == null" guard sends a second "version" key to the default
                // branch, so a repeated key is refused instead of overwriting the first.
                // "applications" works the same way.
                case "version" when version == null:
                    if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out int v))
                        throw new FormatException("version must be a number");
                    version = v;
                    break;
                case "applications" when applications == null:
                    if (property.Value.ValueKind != JsonValueKind.Array) throw new FormatException("applications must be a list");
                    // ParseApplication throws on the first bad entry, so one bad entry refuses the
                    // whole file.
                    applications = property.Value.EnumerateArray().Select(ParseApplication).ToList();
                    break;
                default:
                    throw new FormatException("unknown or repeated key in the isolation policy");
            }
        }
        // A missing version leaves null, which is not 1, so it is refused here as well.
        if (version != CurrentVersion) throw new FormatException("the isolation policy version must be " + CurrentVersion);
        // An empty list "[]" gives a valid empty policy; only a missing key throws.
        return Validated(applications ?? throw new FormatException("the isolation policy has no applications list"));
    }

    private static ApplicationIsolationPolicy Validated(IReadOnlyList<IsolatedApplication> applications)
    {
        if (applications.Count > MaxApplications)
            throw new FormatException("at most " + MaxApplications + " programs may be isolated");
        // Ids compare ordinally. Programs compare ignoring case, so "C:\App\a.exe" and
        // "c:\app\A.EXE" count as the same program.
        if (applications.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != applications.Count)
            throw new FormatException("an id appears twice in the isolation policy");
        if (applications.Select(a => a.Program).Distinct(StringComparer.OrdinalIgnoreCase).Count() != applications.Count)
            throw new FormatException("a program appears twice in the isolation policy");
        return new ApplicationIsolationPolicy(applications);
    }

    private static IsolatedApplication ParseApplication(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new FormatException("every application is a JSON object");
        string? id = null, program = null, sha256 = null;
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // The type is checked before the key name, so a non-string value under an unknown key
            // fails with this message.
            if (property.Value.ValueKind != JsonValueKind.String) throw new FormatException("every value in an application is a string");
            switch (property.Name)
            {
                case "id" when id == null: id = property.Value.GetString(); break;
                case "program" when program == null: program = property.Value.GetString(); break;
                case "sha256" when sha256 == null: sha256 = property.Value.GetString(); break;
                default: throw new FormatException("unknown or repeated key in an application");
            }
        }
        // IsId also refuses null, which is what a missing "id" key leaves.
        if (!IsId(id)) throw new FormatException("an application id is 1 to 48 lowercase letters, digits or dashes");
        // Uppercase hex is refused, which matches the lowercase output of Sha256Of.
        if (sha256 == null || !HashPattern.IsMatch(sha256)) throw new FormatException("the sha256 of " + id + " must be 64 lowercase hex digits");
        string? refusal = IsolatedProgramPath.SyntaxRefusal(program);
        if (refusal != null) throw new FormatException(id + ": " + refusal);
        // id and program are known to be non-null here, because IsId and SyntaxRefusal both refuse
        // null.
        return new IsolatedApplication(id!, program!, sha256);
    }
}

/// <summary>Lexical rules for a program that may be isolated. The file is re-checked at use; this is the floor.</summary>
public static class IsolatedProgramPath
{
    public const int MaxLength = 260;     // MAX_PATH

    /// <summary>Programs shared by every application: isolating one denies all of them at once.</summary>
    public static readonly IReadOnlySet<string> SharedPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "python.exe", "pythonw.exe", "py.exe", "pyw.exe", "node.exe", "java.exe", "javaw.exe",
        "dotnet.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "wsl.exe", "bash.exe", "conhost.exe",
        "svchost.exe", "rundll32.exe", "dllhost.exe", "explorer.exe", "msedge.exe", "chrome.exe",
        "firefox.exe", "ssh.exe", "git.exe", "curl.exe", "lansavio-agent.exe", "lansavio-tray.exe"
    };

    /// <summary>Why the path cannot be a program to isolate by its own shape, or <c>null</c>: absolute on a drive, canonical and no redirect element.</summary>
    public static string? SyntaxRefusal(string? program)
    {
        if (string.IsNullOrEmpty(program)) return "the program path is missing";
        // The length checks come before indexing, and a length of at least 4 guarantees at least
        // one character after "C:\".
        if (program.Length > MaxLength) return "the program path is longer than " + MaxLength + " characters";
        if (program.Length < 4 || !char.IsAsciiLetter(program[0]) || program[1] != ':' || program[2] != '\\')
            return "the program must be an absolute path on a drive (C:\\...)";
        // The search starts at index 2, so the drive colon at index 1 passes. A later colon, as in
        // "C:\a.exe:s", is refused.
        if (program.Any(c => c < ' ' || "/\"*?<>|".Contains(c)) || program.IndexOf(':', 2) >= 0)
            return "the program path has a character a plain file path does not";
        // Drops the "C:\" prefix. For example, "C:\Tools\app.exe" gives ["Tools", "app.exe"],
        // while a doubled or trailing backslash produces an empty part that the loop refuses.
        string[] parts = program[3..].Split('\\');
        foreach (string part in parts)
        {
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.StartsWith(' '))
                return "the program path is not canonical (empty, dot or padded parts)";
            // Any tilde is refused, even in a long name that really contains one.
            if (part.Contains('~'))
                return "the program path uses a short (8.3) name; give the full name";
        }
        string name = parts[^1];
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return "the program must be an .exe";
        // The prefix test also catches versioned names that are not in the set, such as
        // python3.exe.
        if (SharedPrograms.Contains(name) || name.StartsWith("python", StringComparison.OrdinalIgnoreCase))
            return name + " is shared by other programs and is never isolated; isolate a dedicated copy instead";
        // Only the C: Windows folder is known at this lexical stage; Refusal then checks the
        // machine's real Windows directory.
        if (program.StartsWith("C:\\Windows\\", StringComparison.OrdinalIgnoreCase) ||
            program.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) ||
            program.Contains("\\LansaVio\\", StringComparison.OrdinalIgnoreCase))
            return "programs of Windows, Store packages and LansaVio itself are never isolated";
        return null;
    }

    /// <summary>Full check as the agent runs it: syntax, existing plain file, no link under it. Probes are injected so the rule stands without a disk.</summary>
    public static string? Refusal(string? program, Func<string, FileAttributes?> attributes, string? windowsDirectory)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        string? syntaxRefusal = SyntaxRefusal(program);
        if (syntaxRefusal != null) return syntaxRefusal;
        // The trailing backslash is trimmed and then re-added, so "C:\Windows" and "C:\Windows\"
        // both match as a folder prefix, while "C:\WindowsOld\x.exe" does not.
        if (!string.IsNullOrEmpty(windowsDirectory) && program!.StartsWith(windowsDirectory.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
            return "programs of Windows are never isolated";
        FileAttributes? own = attributes(program!);
        if (own == null) return "no program is at " + program;
        if ((own.Value & FileAttributes.Directory) != 0) return program + " is a folder";
        // Walks up from the file itself. For "C:\A\B\app.exe" it checks the file, then "C:\A\B",
        // then "C:\A", and stops when the next level is "C:" (length 2), so the drive root is
        // never probed. The file's attributes are reused from own rather than probed twice.
        for (string level = program!; level.Length > 3; level = level[..level.LastIndexOf('\\')])
        {
            FileAttributes? probed = level == program ? own : attributes(level);
            // A parent whose probe returns null does not cause a refusal; only the reparse-point
            // flag does.
            if (probed is { } value && (value & FileAttributes.ReparsePoint) != 0)
                return level + " is a junction or link; isolate the program at its real path";
        }
        return null;
    }

    /// <summary>The real I/O behind the attribute probe: the resolved attributes, or <c>null</c> when the path resolves to nothing.</summary>
    public static FileAttributes? AttributesOf(string path)
    {
        try { return File.GetAttributes(path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>The real I/O of a save and a check: the file's SHA-256 as 64 lower-case hex digits, or <c>null</c> when it is not readable.</summary>
    public static string? Sha256Of(string program)
    {
        try
        {
            using FileStream stream = new(program, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Produces 64 lowercase hex characters, the same form that HashPattern requires in the
            // policy.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}

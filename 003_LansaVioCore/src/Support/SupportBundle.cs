using System.Globalization;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LansaVio.Core.Support;

/// <summary>
///     The one place a support bundle is put together, so every program produces the same kind of
///     archive. A bundle holds exactly what the entries say it holds — nothing else is added behind
///     an operator's back.
/// </summary>
/// <remarks>
///     The manifest records what the archive contains and why, the platform, the tool version, the
///     computer name the archive was taken on and when — never a person's name or a user
///     profile, because those are identifying and nothing in a support exchange needs them — and what
///     was left out and why.
/// </remarks>
public sealed class SupportBundle
{
    /// <summary>The manifest's file name inside every archive.</summary>
    public const string ManifestName = "manifest.json";

    /// <summary>The manifest's schema, so a later layout can be told apart from this one.</summary>
    public const string ManifestSchema = "lansavio.support-bundle.v1";

    private readonly List<SupportBundleEntry> entries = [];
    private readonly List<SupportBundleOmission> omissions = [];
    private readonly List<string> notes = [];

    public SupportBundle(string product, string program, string version, DateTimeOffset created)
    {
        // Each text field must be non-empty because the manifest prints them and Program prefixes
        // the default file name.
        ArgumentException.ThrowIfNullOrEmpty(product);
        ArgumentException.ThrowIfNullOrEmpty(program);
        ArgumentException.ThrowIfNullOrEmpty(version);
        Product = product;
        Program = program;
        Version = version;
        Created = created;
    }

    /// <summary>The CLI's own name, shown in the manifest.</summary>
    public string Product { get; }

    /// <summary>The program's name, used as the file-name prefix.</summary>
    public string Program { get; }

    public string Version { get; }

    public DateTimeOffset Created { get; }

    public IReadOnlyList<SupportBundleEntry> Entries => this.entries;

    public IReadOnlyList<SupportBundleOmission> Omissions => this.omissions;

    public IReadOnlyList<string> Notes => this.notes;

    /// <summary>Everything the bundle never takes, whichever program is asking.</summary>
    public static IReadOnlyList<string> NeverIncluded { get; } =
    [
        "private keys and anything in the private (key) directory",
        "administrator credentials, console sessions and two-factor secrets (auth/)",
        "enrollment codes and pending enrollments",
        "licence signatures",
        "environment variables",
        "secrets in configuration files and logs (replaced by \"[redacted: N chars]\")",
    ];

    internal static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    ///     Adds a file with its bytes. The name is the one the manifest lists the file under, so it is
    ///     a forward-slashed path and never contains the manifest's own name.
    /// </summary>
    public void Add(string name, byte[] content, string why)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrEmpty(why);
        // Entry names become zip paths. Any backslash, leading slash or ".." would let an
        // extractor write outside its target directory. The manifest's own name is reserved
        // because WriteTo always writes the manifest first.
        if (name == ManifestName || name.Contains('\\', StringComparison.Ordinal) ||
            name.StartsWith('/') || name.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("a bundle entry name must be relative and forward-slashed: " + name,
                nameof(name));
        }

        // Zip allows two entries with the same name, but the manifest would then list one name
        // twice. Duplicates are refused with an exception rather than replaced silently.
        if (this.entries.Any(entry => entry.Name == name))
        {
            throw new ArgumentException("the bundle already has " + name, nameof(name));
        }

        this.entries.Add(new SupportBundleEntry(name, content, why));
    }

    /// <summary>Adds a text file. The text is written as it stands — redact it first.</summary>
    public void AddText(string name, string text, string why) =>
        Add(name, System.Text.Encoding.UTF8.GetBytes(text), why);

    /// <summary>Adds one structured document, laid out by the shared policy.</summary>
    public void AddJson(string name, object document, string why) =>
        Add(name, JsonSerializer.SerializeToUtf8Bytes(document, Json), why);

    /// <summary>Records something the bundle could have taken but did not, and why.</summary>
    public void Omit(string what, string why) => this.omissions.Add(new SupportBundleOmission(what, why));

    /// <summary>
    ///     Adds a configuration file with secret-named values replaced by a note of their length.
    ///     A file that does not exist is silence, not an omission.
    /// </summary>
    public void AddRedactedJsonFile(string path, string name, string why)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // A missing file adds nothing and is not recorded as an omission. Between this check and
        // the read, a file that disappears raises an IO error and is recorded as unreadable.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // The redactor reports what it replaced. That note is appended to the reason, so the
            // manifest shows that the file was altered.
            string text = SecretRedactor.RedactJson(SupportFacts.ReadSharedText(path), out string? redacted);
            AddText(name, text, redacted is null ? why : why + "; " + redacted);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures become omissions. Any other exception, such as a
            // parse failure inside the redactor, propagates to the caller.
            Omit(name, "cannot be read: " + exception.GetType().Name + " (run as an administrator or root)");
        }
    }

    /// <summary>
    ///     Adds the last <see cref="SupportFacts.LogTailLines" /> lines of a log.
    ///     Absence is silence; an unreadable file is an omission with the reason.
    /// </summary>
    public void AddLogTail(string path, string name, string why)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            // A null tail means the log does not exist. That case is silent, matching
            // AddRedactedJsonFile.
            string? tail = SupportFacts.LogTail(path);
            if (tail is not null)
            {
                AddText(name, tail,
                    why + " (last " + SupportFacts.LogTailLines.ToString(CultureInfo.InvariantCulture) +
                    " lines, redacted)");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Omit(name, "cannot be read: " + exception.GetType().Name + " (run as an administrator or root)");
        }
    }

    /// <summary>
    ///     Adds the service manager's view of the service. Never its environment: the environment
    ///     block is where enrollment codes and the encryption key's location are stored.
    /// </summary>
    public void AddService(ServiceFacts? service, string path = "system/service.txt")
    {
        if (service is null)
        {
            Omit("the service state", "no service manager known on this system");
            return;
        }

        var text = new System.Text.StringBuilder();
        // Unknown values are printed as "unknown" rather than left blank, so a reader can tell an
        // absent fact from an empty one.
        text.Append("service: ").Append(service.Name).Append('\n')
            .Append("installed: ").Append(service.Installed?.ToString() ?? "unknown").Append('\n')
            .Append("state: ").Append(service.State ?? "unknown").Append('\n')
            .Append("start: ").Append(service.StartType ?? "unknown").Append('\n')
            .Append("account: ").Append(service.Account ?? "unknown").Append('\n');
        if (service.Problem is not null)
        {
            text.Append("problem: ").Append(service.Problem).Append('\n');
        }

        // The raw output is included, and the whole text, including the structured fields above,
        // goes through the text redactor before it is stored.
        text.Append('\n').Append(service.Raw).Append('\n');
        AddText(path, SecretRedactor.RedactText(text.ToString()),
            "the service manager's view of the service " + service.Name + " (never its environment)");
    }

    /// <summary>Adds the firewall rules LansaVio owns, or the reason they could not be listed.</summary>
    public void AddFirewall(string? text, string? problem)
    {
        if (text is not null)
        {
            AddText("system/firewall.txt", SecretRedactor.RedactText(text),
                "the firewall rules LansaVio owns");
            return;
        }

        // Null text means the rules were not collected. A missing problem is recorded as "not
        // collected" so that the omission always has a reason.
        Omit("the firewall rules LansaVio owns", problem ?? "not collected");
    }

    /// <summary>
    ///     Adds a systemd unit's journal — what systemd and the program printed when they could not
    ///     say anything through the program's own log. Never followed, never restarted: this is a read.
    /// </summary>
    public async Task AddJournalAsync(LansaVio.Core.Response.ICommandRunner runner, string unit,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(unit);
        // The unit name goes into the entry name unchanged, so it must satisfy Add's name rules. A
        // unit containing a slash creates a subdirectory in the archive.
        CommandOutcome read = await SupportFacts.RunAsync(runner, SupportFacts.Journalctl,
            ["-u", unit, "-n", SupportFacts.LogTailLines.ToString(CultureInfo.InvariantCulture), "--no-pager",
                "-o", "short-iso"],
            token, "journalctl").ConfigureAwait(false);
        // A non-zero exit, or a run that never started, becomes an omission with its one-line
        // description. Result is non-null only when Succeeded is true.
        if (read.Succeeded)
        {
            AddText("logs/journal-" + unit + ".txt",
                SupportFacts.RedactLines(read.Result!.StandardOutput
                    .Split('\n')),
                "the service's journal: what systemd and the program printed (last " +
                SupportFacts.LogTailLines.ToString(CultureInfo.InvariantCulture) + " lines, redacted)");
        }
        else
        {
            Omit("the " + unit + " journal", read.Describe());
        }
    }

    /// <summary>Adds redacted JSON lines — one JSON document per line, as the audit log is written.</summary>
    public void AddRedactedJsonLines(string name, IEnumerable<string> lines, string why)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // unique: false is passed to the redactor for each line of output. A line that fails to
        // parse surfaces as the redactor's exception, not as an omission.
        var redacted = lines.Select(line => SecretRedactor.RedactJson(line, out _, unique: false)).ToList();
        // A non-empty body ends with a newline, as JSON-lines files do. An empty input yields an
        // empty file instead of a single newline.
        AddText(name, string.Join('\n', redacted) + (redacted.Count > 0 ? "\n" : ""), why);
    }

    /// <summary>Notes something about the bundle's contents.</summary>
    public void Note(string note) => this.notes.Add(note);

    /// <summary>Builds the manifest document; the manifest is always the first entry of an archive.</summary>
    public IReadOnlyDictionary<string, object?> Manifest() =>
        new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = ManifestSchema,
            ["product"] = Product,
            ["program"] = Program,
            ["version"] = Version,
            ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["os_version"] = Environment.OSVersion.VersionString,
            ["os_architecture"] =
                System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ["dotnet_runtime"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ["runtime_identifier"] = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier,
            ["machine_name"] = Environment.MachineName,
            ["created_utc"] = Created.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture),
            ["files"] = this.entries.Select(entry => new SortedDictionary<string, object?>(
                StringComparer.Ordinal)
            {
                ["name"] = entry.Name, ["bytes"] = entry.Content.LongLength, ["why"] = entry.Why,
            }).ToList(),
            ["omitted"] = this.omissions.Select(omission => new SortedDictionary<string, object?>(
                StringComparer.Ordinal)
            {
                ["what"] = omission.What, ["why"] = omission.Why,
            }).ToList(),
            ["never_included"] = NeverIncluded,
            ["notes"] = this.notes,
        };

    /// <summary>Writes the archive to a stream: the manifest first, then the files in the order added.</summary>
    public void WriteTo(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen keeps the caller's stream usable after the archive is disposed. Disposing here
        // writes the zip's central directory. Without it the archive is unreadable.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        // The manifest is built at write time, so it describes every entry and omission added up
        // to this call. It is always the archive's first entry.
        Write(archive, ManifestName, JsonSerializer.SerializeToUtf8Bytes(Manifest(), Json));
        foreach (SupportBundleEntry entry in this.entries)
        {
            Write(archive, entry.Name, entry.Content);
        }
    }

    /// <summary>
    ///     Writes the archive to a new file at the given path and never clobbers a file already there.
    /// </summary>
    public string Save(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string full = Path.GetFullPath(path);
        using FileStream stream = PrivateFile.CreateNew(full);
        WriteTo(stream);
        // The flush reaches the disk before the path is returned, so the reported file is complete
        // even if the machine stops right afterwards.
        stream.Flush(flushToDisk: true);
        return full;
    }

    /// <summary>A short, plain description of what the archive contains, for the screen and the output.</summary>
    public string Describe(string path)
    {
        var text = new System.Text.StringBuilder();
        text.Append("support bundle: ").Append(path).Append('\n');
        // A width of 34 aligns names in a column. Longer names push the size column out instead of
        // being cut.
        text.Append("  ").Append(ManifestName.PadRight(34)).Append("what is in this bundle and why\n");
        foreach (SupportBundleEntry entry in this.entries)
        {
            text.Append("  ").Append(entry.Name.PadRight(34))
                .Append(Size(entry.Content.LongLength).PadLeft(9))
                .Append("  ").Append(entry.Why).Append('\n');
        }

        foreach (SupportBundleOmission omission in this.omissions)
        {
            text.Append("  not included: ").Append(omission.What).Append(" (").Append(omission.Why)
                .Append(")\n");
        }

        text.Append("Never included: private keys, the private directory, auth/, enrollment codes, " +
                    "licence signatures, environment variables; secrets in configuration and logs are " +
                    "redacted.\n");
        return text.ToString();
    }

    /// <summary>
    ///     A file name that cannot escape the directory it is written in, with the host in it so a
    ///     bundle collected from several hosts sorts and is told apart at a glance.
    /// </summary>
    public static string DefaultFileName(string program, DateTimeOffset now)
    {
        // Every character except ASCII letters, digits and '-' becomes '_'. The host part can
        // therefore carry no separator or dot, so the name cannot climb out of its directory. For
        // example, "db.01" becomes "db_01".
        string machine = new(Environment.MachineName.Select(character =>
            char.IsAsciiLetterOrDigit(character) || character == '-' ? character : '_').ToArray());
        // The UTC stamp has fixed width and puts the largest unit first, so names from one host
        // sort in time order.
        return program + "-support-" + machine + "-" +
               now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + ".zip";
    }

    /// <summary>
    ///     The directory a support bundle is written in when the operator asked for the default:
    ///     the current directory, unless that is somewhere a bundle should not be left.
    /// </summary>
    /// <remarks>
    ///     Run as LocalSystem from a service's working directory (Windows), the current directory is
    ///     under the Windows directory, where an operator would never look; the temporary directory
    ///     is used instead.
    /// </remarks>
    public static string DefaultPath(string program, DateTimeOffset now)
    {
        string directory = Environment.CurrentDirectory;
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The prefix test ignores case and compares full paths. GetFolderPath returns an empty
        // string when the platform has no such folder; the length check skips the test then,
        // because every path starts with "".
        if (windows.Length > 0 &&
            Path.GetFullPath(directory).StartsWith(Path.GetFullPath(windows),
                StringComparison.OrdinalIgnoreCase))
        {
            directory = Path.GetTempPath();
        }

        return Path.Combine(directory, DefaultFileName(program, now));
    }

    private void Write(ZipArchive archive, string name, byte[] content)
    {
        ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        // Entry times come from Created, not the clock, so two archives built from the same
        // entries at the same moment carry identical timestamps.
        entry.LastWriteTime = this.Created; // Bundles are deterministic in their content.
        using Stream stream = entry.Open();
        stream.Write(content);
    }

    /// <summary>
    /// Sizes use 1024-based units and one decimal place. For example, 1536 bytes shows as "1.5 KiB"
    /// and 1000 bytes as "1000 B".
    /// </summary>
    private static string Size(long bytes) => bytes < 1024
        ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
        : bytes < 1048576
            ? (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KiB"
            : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB";
}

/// <summary>One file in the bundle.</summary>
public sealed record SupportBundleEntry(string Name, byte[] Content, string Why);

/// <summary>Something a bundle could have taken but did not.</summary>
public sealed record SupportBundleOmission(string What, string Why);

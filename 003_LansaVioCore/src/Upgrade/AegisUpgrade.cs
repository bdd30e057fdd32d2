using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Upgrade;

/// <summary>
/// Moves an install's <strong>Aegis</strong> folders on to their
/// <strong>LansaVio</strong> ones and rewrites the paths, schema names and
/// server identity the configuration and the state hold inside them.
/// </summary>
/// <remarks>
/// The rewrite works on the raw bytes rather than on a parsed
/// <see cref="JsonElement"/> document, so key order, formatting and the
/// escapes outside the rewritten strings are kept exactly, the file's byte
/// order mark included.
/// </remarks>
public static class AegisUpgrade {
    /// <summary>The old sensor system service.</summary>
    public const string SensorService = "Aegis";

    /// <summary>The old firewall helper service (Windows only).</summary>
    public const string FirewallHelperService = "AegisFirewall";

    /// <summary>The old Windows program folder under Program Files.</summary>
    public const string ProgramFolder = "Aegis";

    /// <summary>The old Windows folder under ProgramData: state, certificates.</summary>
    public const string DataFolder = "Aegis";

    /// <summary>The old event log.</summary>
    public const string EventLog = "Aegis";

    /// <summary>The old tray background value name.</summary>
    public const string TrayRunValue = "AegisTray";

    /// <summary>The old tray process name.</summary>
    public const string TrayProcess = "aegis-tray";

    /// <summary>The old tray settings key, relative to HKEY_CURRENT_USER.</summary>
    public const string TraySettingsKey = @"Software\ZENDADOR\Aegis";

    /// <summary>The old block rule name; <c> *</c> holds an IP address.</summary>
    public const string BlockRules = "Aegis block *";

    /// <summary>The old decoy-port rule name.</summary>
    public const string DecoyPortsRule = "Aegis decoy ports";

    /// <summary>The old server system service.</summary>
    public const string ServerService = "AegisServer";

    /// <summary>The old Windows server program folder under Program Files.</summary>
    public const string ServerProgramFolder = "Aegis Server";

    /// <summary>The old server program.</summary>
    public const string ServerProgramFile = "aegis-server.exe";

    /// <summary>The old key of the server's installation record.</summary>
    public const string ServerRegistryKey = @"SOFTWARE\Aegis Server";

    /// <summary>The old Windows server folder under ProgramData.</summary>
    public const string ServerDataFolder = "AegisServer";

    /// <summary>The old nftables table (Linux).</summary>
    public const string NftablesTable = "aegis";

    /// <summary>The old server's default id, renamed by the rewrite when asked to.</summary>
    public const string ServerId = "aegis-server";

    /// <summary>A lansavio-server host's default id: what the config holds after the move.</summary>
    public const string RenamedServerId = "lansavio-server";

    /// <summary>The old schema prefix, in a schema name or an agent detail code.</summary>
    public const string SchemaPrefix = "aegis.";

    /// <summary>The old certificate-URI sensor identity prefix.</summary>
    public const string SensorUriPrefix = "urn:aegis:sensor:";

    /// <summary>The old address-list file's header line.</summary>
    public const string AddressListHeader = "# aegis-server-addresses v1";

    /// <summary>
    /// What an agent records when a server certificate an Aegis server issued
    /// for an <c>urn:aegis:sensor</c> is exchanged for one the LansaVio
    /// server issues for an <c>urn:lansavio:sensor</c>.
    /// </summary>
    public const string RenewalNote = "exchanged a certificate an Aegis server issued (urn:aegis:sensor) for a LansaVio one";

    /// <summary>
    /// The note on a certificate that still carries the old identity: it is
    /// accepted only for its renewal.
    /// </summary>
    public const string CertificateNotice = "issued by an Aegis server (urn:aegis:sensor): the sensor renews it with its LansaVio server when it starts; until then the LansaVio server accepts it only for that renewal";

    /// <summary>The new schema prefix.</summary>
    private const string NewSchemaPrefix = "lansavio.";

    /// <summary>The new address-list file's header line.</summary>
    private const string NewAddressListHeader = "# lansavio-server-addresses v1";

    /// <summary>The largest file the rewrite reads into memory (64 MiB).</summary>
    public const long MaxRewriteBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The Windows sensor's folder under the given ProgramData folder, old
    /// and new.
    /// </summary>
    public static FolderMove WindowsSensorFolder(string programData)
        => new(Path.Combine(programData, ProgramFolder), Path.Combine(programData, "LansaVio"));

    /// <summary>The same folder of the control plane.</summary>
    public static FolderMove WindowsServerFolder(string programData)
        => new(Path.Combine(programData, ServerDataFolder), Path.Combine(programData, "LansaVioServer"));

    /// <summary>The UTF-8 byte order mark.</summary>
    private static ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

    /// <summary>The files an old sensor install keeps in its program folder.</summary>
    public static IReadOnlyList<string> ProgramFiles { get; } = Array.AsReadOnly(new[] {
        "aegis-agent.exe", "aegis-tray.exe",
        "dotnet-LICENSE.txt", "dotnet-THIRD-PARTY-NOTICES.txt"
    });

    /// <summary>The files an old control plane install keeps in its program folder.</summary>
    public static IReadOnlyList<string> ServerProgramFiles { get; } = Array.AsReadOnly(new[] {
        "aegis-server.exe",
        "dotnet-LICENSE.txt",
        "dotnet-THIRD-PARTY-NOTICES.txt", "aspnetcore-LICENSE.txt",
        "aspnetcore-THIRD-PARTY-NOTICES.txt"
    });

    /// <summary>
    /// The Windows Firewall rules an old control plane left behind under the
    /// old console and sensor names.
    /// </summary>
    public static IReadOnlyList<string> ServerFirewallRules { get; } = Array.AsReadOnly(new[] { "Aegis Server console", "Aegis Server sensors" });

    /// <summary>
    /// The Linux folders a sensor install keeps its configuration and its
    /// state in, old path first.
    /// </summary>
    public static IReadOnlyList<FolderMove> LinuxSensorFolders { get; } = Array.AsReadOnly(new[] {
        new FolderMove("/etc/aegis-sensor", "/etc/lansavio-sensor"),
        new FolderMove("/var/lib/aegis-sensor", "/var/lib/lansavio-sensor")
    });

    /// <summary>The same folder of a control plane's.</summary>
    public static IReadOnlyList<FolderMove> LinuxServerFolders { get; } = Array.AsReadOnly(new[] {
        new FolderMove("/var/lib/aegis-server", "/var/lib/lansavio-server")
    });

    /// <summary>Writes every JSON string as itself: no escaping of non-ASCII text.</summary>
    private static readonly JsonSerializerOptions StringWriting = new()
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Every entry below a folder, links skipped.</summary>
    private static readonly EnumerationOptions Everything = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        MatchCasing = MatchCasing.CaseInsensitive
    };

    /// <summary>
    /// Re-roots every path under a moved folder: what a path becomes is the
    /// new folder plus whatever the path kept below the old one. Longest
    /// <see cref="FolderMove.From"/> first when folders nest.
    /// </summary>
    /// <param name="value">The text to rewrite.</param>
    /// <param name="moves">The folders that moved.</param>
    /// <param name="windows">Compare case-insensitively, across both kinds of separator.</param>
    /// <returns>
    /// The text with every path under a moved folder re-rooted, or
    /// <see langword="null"/> when the text names none of them.
    /// </returns>
    /// <remarks>
    /// A path names a whole folder when it is the folder or continues below
    /// it across a separator; "/etc/aegis-sensor-backup" and
    /// "C:\ProgramData\Aegis-Backup" are other folders and are left
    /// alone. The folders are found wherever a path may start in the text,
    /// the way a command or a shell snippet names them.
    /// </remarks>
    public static string? RewritePaths(string value, IReadOnlyList<FolderMove> moves, bool windows)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(moves);

        List<FolderMatch> matches = FolderMatches(value, Folders(moves), windows);
        return matches.Count == 0 ? null : Replace(value, matches);
    }

    /// <summary>
    /// Only the old daemon writes schema names, so every one it wrote bears its
    /// name.
    /// </summary>
    /// <param name="value">The text to rewrite.</param>
    /// <returns>The name under its new prefix, or <see langword="null"/> when the text names nothing this daemon wrote.</returns>
    public static string? RewriteSchema(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The prefix alone, "aegis.", is not rewritten; a name must have something after it.
        // Example: "aegis.state" becomes "lansavio.state".
        return value.Length > SchemaPrefix.Length && value.StartsWith(SchemaPrefix, StringComparison.Ordinal)
            ? NewSchemaPrefix + value[SchemaPrefix.Length..] : null;
    }

    /// <summary>
    /// What moved inside a JSON document: schema names move under their new
    /// prefix, the old server identity is renamed when asked to, and values
    /// under a moved folder are re-rooted (each a flag the caller reports).
    /// </summary>
    /// <param name="json">The UTF-8 document, a byte order mark kept as it is.</param>
    /// <param name="moves">The folders that moved.</param>
    /// <param name="windows">Compare case-insensitively, across both kinds of separator.</param>
    /// <param name="renameServerId">
    /// Rename every string that is the old server identity
    /// (<see cref="ServerId"/>) to <see cref="RenamedServerId"/>.
    /// </param>
    /// <param name="changes">What was done, empty when nothing in the document named an old thing.</param>
    /// <returns>
    /// The document with those strings rewritten, or <see langword="null"/>
    /// when it had nothing to change or is not valid JSON.
    /// </returns>
    public static byte[]? RewriteJson(ReadOnlySpan<byte> json, IReadOnlyList<FolderMove> moves, bool windows, bool renameServerId, out JsonRewrite changes)
    {
        ArgumentNullException.ThrowIfNull(moves);
        changes = JsonRewrite.None;

        // The byte order mark is copied through untouched and stripped before parsing, so the
        // reader never sees it and token offsets count from the body.
        int bom = json.StartsWith(Utf8ByteOrderMark) ? Utf8ByteOrderMark.Length : 0;
        ReadOnlySpan<byte> body = json[bom..];
        // 256 bytes of headroom covers the new names being longer than the old ones ("lansavio"
        // against "aegis") without early regrowth.
        ArrayBufferWriter<byte> output = new(json.Length + 256);
        output.Write(json[..bom]);

        var reader = new Utf8JsonReader(body, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            MaxDepth = 256
        });
        int copiedTo = 0;
        string? property = null;
        JsonRewrite done = JsonRewrite.None;
        (string From, string To)[] folders = Folders(moves);
        try
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    // The property name is remembered only for the very next token; any non-string
                    // value or rewritten string resets it, so "schema" applies to its own value
                    // only.
                    property = reader.GetString();
                    continue;
                }

                if (reader.TokenType != JsonTokenType.String)
                {
                    // A value that is an object or array clears the name, so strings nested inside
                    // a "schema" object are not taken for schema names.
                    property = null;
                    continue;
                }

                string value = reader.GetString()!;
                byte[]? encoded = null;
                JsonRewrite what = JsonRewrite.None;
                // Schema names win over the other rewrites; a "schema" value is never also
                // path-rewritten.
                if (property == "schema" && RewriteSchema(value) is { } schema)
                {
                    encoded = JsonSerializer.SerializeToUtf8Bytes(schema, StringWriting);
                    what = JsonRewrite.Schemas;
                }
                else if (renameServerId && value == ServerId)
                {
                    encoded = JsonSerializer.SerializeToUtf8Bytes(RenamedServerId, StringWriting);
                    what = JsonRewrite.ServerId;
                }
                else if (FolderMatches(value, folders, windows) is { Count: > 0 } matches)
                {
                    // Only the matched folders are re-encoded; the rest of
                    // the token keeps the escapes it was written with.
                    encoded = RewriteToken(reader.ValueSpan, value, matches);
                    what = JsonRewrite.Paths;
                }

                if (encoded is not null)
                {
                    // TokenStartIndex points at the opening quotation mark and counts from the
                    // start of the body, so the byte order mark already written stays out of the
                    // offsets.
                    int start = checked((int)reader.TokenStartIndex);
                    output.Write(body[copiedTo..start]);
                    output.Write(encoded);
                    // A string token's raw span excludes its two quotation marks, so the byte
                    // after the closing mark is the token start plus the raw length plus 2. Only
                    // valid while ValueSpan is contiguous, which holds because the reader reads
                    // one in-memory span.
                    copiedTo = start + reader.ValueSpan.Length + 2;
                    done |= what;
                }

                property = null;
            }
        }
        catch (JsonException)
        {
            // Invalid or too deeply nested JSON, past the 256 depth limit, yields null, which
            // callers treat as nothing to change, so the file is left byte for byte.
            return null;
        }

        // Nothing rewritten returns null rather than a copy, so the caller skips writing the file.
        if (done is JsonRewrite.None)
        {
            return null;
        }

        output.Write(body[copiedTo..]);
        changes = done;
        return output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The address-list file's one line of identification moves with the
    /// tool; every line after it is an address and is left alone.
    /// </summary>
    /// <param name="text">The file's bytes.</param>
    /// <returns>The bytes with the header's name changed, or <see langword="null"/> when the file's first line is not one of this daemon's.</returns>
    public static byte[]? RewriteAddressList(ReadOnlySpan<byte> text)
    {
        byte[] oldHeader = Encoding.ASCII.GetBytes(AddressListHeader);
        // The header must be the whole first line: it ends the file or is followed by a line
        // break. "# aegis-server-addresses v10" is refused.
        if (!text.StartsWith(oldHeader) || (text.Length > oldHeader.Length && text[oldHeader.Length] is not ((byte)'\n' or (byte)'\r')))
        {
            return null;
        }

        byte[] newHeader = Encoding.ASCII.GetBytes(NewAddressListHeader);
        // The output grows by the header length difference only; the remaining bytes, including
        // the line break, are copied unchanged.
        byte[] output = new byte[newHeader.Length + text.Length - oldHeader.Length];
        newHeader.CopyTo(output, 0);
        text[oldHeader.Length..].CopyTo(output.AsSpan(newHeader.Length));
        return output;
    }

    /// <summary>
    /// A daemon's whole fix-up: the folders are moved first, then every
    /// document under each destination is rewritten in place, files that name
    /// no old thing left byte for byte. Catches no exception itself: a file
    /// that cannot be opened or read propagates; what is already moved stays
    /// moved and what is already written stays written.
    /// </summary>
    /// <param name="moves">The folders that move.</param>
    /// <param name="windows">Compare case-insensitively, across both kinds of separator (false: the Linux sensor's folders).</param>
    /// <param name="renameServerId">Rename the control plane's identity with the rewrite.</param>
    /// <returns>What was done, in order.</returns>
    public static UpgradeResult MoveAndRewrite(IReadOnlyList<FolderMove> moves, bool windows = false, bool renameServerId = true)
    {
        ArgumentNullException.ThrowIfNull(moves);

        // Folders move before any rewrite, so the rewrite walks the new locations and every path
        // inside them already points there.
        UpgradeResult moved = MoveFolders(moves);
        List<string> steps = [.. moved.Steps];
        bool found = moved.FoundAegis;
        // Each destination is walked once even when several moves share it; on Windows the
        // comparison ignores case, as the file system does.
        foreach (string destination in moves.Select(move => TrimSeparators(move.To)).Distinct(windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
        {
            UpgradeResult rewritten = RewriteFolder(destination, moves, windows, renameServerId);
            steps.AddRange(rewritten.Steps);
            found |= rewritten.FoundAegis;
        }

        return new(steps, found);
    }

    /// <summary>
    /// Moves each old folder that exists to its new place. A folder that is a
    /// link is left as it is, and a destination that already holds files is
    /// never merged into: the move is reported and skipped.
    /// </summary>
    /// <param name="moves">The folders that move.</param>
    /// <returns>What was done, in order, and whether any old folder was found.</returns>
    public static UpgradeResult MoveFolders(IReadOnlyList<FolderMove> moves)
    {
        ArgumentNullException.ThrowIfNull(moves);
        List<string> steps = [];
        bool found = false;
        foreach (FolderMove move in moves)
        {
            string from = TrimSeparators(move.From);
            string to = TrimSeparators(move.To);
            DirectoryInfo source = new(from);
            if (!source.Exists)
            {
                continue;
            }

            found = true;
            // A link is counted as found but never followed or moved.
            if (source.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                steps.Add($"{from} is a link, not a folder: left as it is (remove it by hand once nothing uses it)");
                continue;
            }

            if (Directory.Exists(to))
            {
                // An empty destination is deleted so Directory.Move can take its place; one
                // holding anything stops the move so nothing is overwritten.
                if (Directory.EnumerateFileSystemEntries(to).Any())
                {
                    steps.Add($"both {from} and {to} exist: {from} was left in place and nothing was merged; move what is still needed into {to} by hand, then delete {from}");
                    continue;
                }

                Directory.Delete(to);
            }

            // Directory.Move needs the parent of the destination to exist.
            string? parent = Path.GetDirectoryName(to);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            Directory.Move(from, to);
            steps.Add($"moved {from} to {to}");
        }

        return new(steps, found);
    }

    /// <summary>
    /// Rewrites the JSON documents and the address lists under a folder. A
    /// folder that is absent rewrites nothing.
    /// </summary>
    /// <param name="root">The folder to walk.</param>
    /// <param name="moves">The folders that moved.</param>
    /// <param name="windows">Compare case-insensitively, across both kinds of separator.</param>
    /// <param name="renameServerId">Rename the control plane's identity with the rewrite.</param>
    /// <returns>What was done, in order, and whether any file was rewritten.</returns>
    public static UpgradeResult RewriteFolder(string root, IReadOnlyList<FolderMove> moves, bool windows, bool renameServerId)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        ArgumentNullException.ThrowIfNull(moves);

        List<string> steps = [];
        bool rewrote = Directory.Exists(root) && Rewrite(root, moves, windows, renameServerId, steps);
        return new(steps, rewrote);
    }

    /// <summary>
    /// Reads what a certificate calls its sensor: the new
    /// <c>urn:lansavio:sensor</c> URI SAN, or the old <c>urn:aegis:sensor</c>
    /// one, whichever it carries; <paramref name="aegis"/> tells which.
    /// </summary>
    /// <param name="certificate">The certificate presented for the handshake.</param>
    /// <param name="aegis">Whether it carries the old identity rather than the new one.</param>
    /// <returns>The sensor id behind it.</returns>
    /// <exception cref="PeerIdentityException">No sensor URI SAN of either name, or more than one of the same name, or an invalid sensor id.</exception>
    public static string SensorIdOrAegis(X509Certificate2 certificate, out bool aegis)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        aegis = false;

        IReadOnlyList<string> uris = PeerIdentity.UriSans(certificate);
        // Any new-name URI sends the certificate down the new path, even if it also carries old
        // ones; the old identity is looked at only when no new one is present.
        if (uris.Any(uri => uri.StartsWith("urn:lansavio:sensor:", StringComparison.Ordinal)))
        {
            return PeerIdentity.SensorIdFromUriSans(uris);
        }

        List<string> old = [.. uris.Where(uri => uri.StartsWith(SensorUriPrefix, StringComparison.Ordinal))];
        // Zero or several old URIs go to PeerIdentity, which raises its refusal; aegis stays
        // false.
        if (old.Count != 1)
        {
            // Same refusal as PeerIdentity: zero means no identity, two means
            // none of them can be trusted.
            return PeerIdentity.SensorIdFromUriSans(uris);
        }

        try
        {
            string sensorId = CorrelationConstants.SafeSensorIdPublic(old[0][SensorUriPrefix.Length..]);
            // aegis is set only after the sensor id has been accepted, so a rejected id never
            // reports the old identity.
            aegis = true;
            return sensorId;
        }
        catch (ArgumentException rejected)
        {
            throw new PeerIdentityException("peer certificate has an invalid sensor URI SAN", rejected);
        }
    }

    /// <summary>
    /// Whether a presented certificate carries an old-prefix sensor URI SAN.
    /// </summary>
    /// <param name="certificate">The certificate the sensor presented for the handshake.</param>
    /// <returns>Whether the old identity is on it.</returns>
    public static bool CarriesAegisIdentity(X509Certificate2 certificate)
    {
        try
        {
            SensorIdOrAegis(certificate, out bool aegis);
            return aegis;
        }
        catch (PeerIdentityException)
        {
            // An unreadable or ambiguous certificate counts as not carrying the old identity.
            return false;
        }

    }

    /// <summary>
    /// Replaces one account's identity with another in every explicit access
    /// rule of a folder's tree, the folder itself included; an owner that is
    /// the old account is given to the Administrators group. The permissions
    /// are kept as they are.
    /// </summary>
    /// <param name="root">The folder whose tree is changed, itself included.</param>
    /// <param name="from">The identity to replace.</param>
    /// <param name="to">What to replace it with.</param>
    /// <returns>How many files or folders had an access rule or owner replaced.</returns>
    [SupportedOSPlatform("windows")]
    public static int ReplaceAccount(string root, SecurityIdentifier from, SecurityIdentifier to)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        if (!Directory.Exists(root))
        {
            return 0;
        }

        SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        int changed = 0;
        foreach (string path in new[] { root }.Concat(Directory.EnumerateFileSystemEntries(root, "*", Everything)))
        {
            bool folder = Directory.Exists(path);
            FileSystemSecurity security = folder
                ? new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
            bool changedRules = false;
            // Only explicit rules are read (inherited excluded), so rules a child inherits from
            // the root change once, at the root.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference is SecurityIdentifier sid && sid.Equals(from))
                {
                    // Remove and add keep rights, inheritance, propagation and allow or deny
                    // exactly as they were, changing only the identity.
                    security.RemoveAccessRuleSpecific(rule);
                    security.AddAccessRule(new FileSystemAccessRule(
                        to, rule.FileSystemRights, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType));
                    changedRules = true;
                }
            }

            // An owner that is the old account goes to the Administrators group.
            if (security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && owner.Equals(from))
            {
                security.SetOwner(administrators);
                changedRules = true;
            }

            // Security is written back only when something changed, and the count covers entries,
            // not rules.
            if (changedRules)
            {
                if (folder)
                {
                    new DirectoryInfo(path).SetAccessControl((DirectorySecurity)security);
                }
                else
                {
                    new FileInfo(path).SetAccessControl((FileSecurity)security);
                }

                changed++;
            }
        }

        return changed;
    }

    /// <summary>Rewrites the files under a folder; whether any of them changed.</summary>
    private static bool Rewrite(string root, IReadOnlyList<FolderMove> moves, bool windows, bool renameServerId, List<string> steps)
    {
        bool rewrote = false;
        foreach (string file in Directory.EnumerateFiles(root, "*.json", Everything))
        {
            // Files over the limit are reported and left alone rather than read into memory.
            if (new FileInfo(file).Length > MaxRewriteBytes)
            {
                steps.Add($"{file}: larger than {MaxRewriteBytes / (1024 * 1024)} MiB, not rewritten");
                continue;
            }

            byte[]? rewritten = RewriteJson(File.ReadAllBytes(file), moves, windows, renameServerId, out JsonRewrite changes);
            if (rewritten != null)
            {
                WriteInPlace(file, rewritten);
                rewrote = true;
                steps.Add($"rewritten {file} ({Describe(changes)})");
            }
        }

        foreach (string file in Directory.EnumerateFiles(root, "*.txt", Everything))
        {
            // Reading two bytes past the header covers the one byte RewriteAddressList checks
            // after it, so a short read answers as the full file would.
            byte[] head = new byte[AddressListHeader.Length + 2];
            int read;
            using (FileStream stream = File.OpenRead(file))
            {
                read = stream.ReadAtLeast(head, head.Length, false);
            }

            // The first test looks only at the head; the size check keeps files past the limit
            // from being read whole.
            if (RewriteAddressList(head.AsSpan(0, read)) != null && new FileInfo(file).Length <= MaxRewriteBytes)
            {
                // The file is read again in full and rewritten again; the null-forgiving is sound
                // only if the file has not changed since the head was read.
                WriteInPlace(file, RewriteAddressList(File.ReadAllBytes(file))!);
                rewrote = true;
                steps.Add($"rewritten {file} (the address list's header)");
            }
        }

        return rewrote;
    }

    private static string Describe(JsonRewrite changes)
    {
        List<string> done = [];
        if (changes.HasFlag(JsonRewrite.Paths))
        {
            done.Add("paths");
        }

        if (changes.HasFlag(JsonRewrite.Schemas))
        {
            done.Add("schema names");
        }

        if (changes.HasFlag(JsonRewrite.ServerId))
        {
            done.Add($"the server identity {ServerId} to {RenamedServerId}");
        }

        return string.Join(", ", done);
    }

    private static void WriteInPlace(string path, byte[] content)
    {
        // Overwrites the file in place rather than replacing it, so the file
        // keeps its identity and every link to it.
        using FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.None);
        // Truncating before writing handles a rewritten file that is shorter than the original;
        // Flush(true) forces the bytes to disk before the handle closes.
        stream.SetLength(0);
        stream.Write(content);
        stream.Flush(true);
    }

    private static string TrimSeparators(string path)
    {
        // Trailing separators are dropped so "/etc/aegis-sensor/" matches the same way as
        // "/etc/aegis-sensor"; a root such as "/" is kept whole rather than becoming empty.
        string trimmed = path.TrimEnd('/', '\\');
        return trimmed.Length > 0 ? trimmed : path;
    }

    private static (string From, string To)[] Folders(IReadOnlyList<FolderMove> moves)
        => [.. moves.Select(move => (From: TrimSeparators(move.From), To: TrimSeparators(move.To)))
            .Where(folder => folder.From.Length > 0)
            .OrderByDescending(folder => folder.From.Length)];

    /// <summary>A folder found in a string: where it starts, how long it is, and what replaces it.</summary>
    private readonly record struct FolderMatch(int Start, int Length, string To);

    /// <summary>The folders found in a string, in the spans the rewrite would replace.</summary>
    private static List<FolderMatch> FolderMatches(string value, (string From, string To)[] folders, bool windows)
    {
        List<FolderMatch> matches = [];
        int index = 0;
        while (index < value.Length)
        {
            int skip = 0;
            // A path starts the text or follows what opens one (whitespace, a
            // quotation mark, an opening bracket, "=" and the like).
            if ((index == 0 || OpensPath(value[index - 1])))
            {
                foreach ((string from, string to) in folders)
                {
                    int end = index + from.Length;
                    if (end <= value.Length && SamePath(value.AsSpan(index, from.Length), from, windows)
                        && (end == value.Length || ClosesFolder(value[end], windows)))
                    {
                        matches.Add(new(index, from.Length, to));
                        // After a match the scan jumps past it, so matches never overlap and stay
                        // in ascending order, as Replace and RewriteToken require.
                        skip = from.Length;
                        break;
                    }
                }
            }

            index += skip > 0 ? skip : 1;
        }

        return matches;
    }

    private static bool OpensPath(char character) => char.IsWhiteSpace(character)
        || character is '"' or '\'' or '(' or '[' or '{' or '<' or ':' or '=' or ',' or ';' or '`' or '>' or '|';

    /// <summary>
    /// The backslash closes a folder only on Windows; on Linux it is an ordinary file name
    /// character.
    /// </summary>
    private static bool ClosesFolder(char character, bool windows) => character == '/' || (windows && character == '\\')
        || character is '"' or '\'' or ')' or ']' or '}' or '>' or ':' or ',' or ';' or '`' or '<' or '|';

    private static string Replace(string value, List<FolderMatch> matches)
    {
        StringBuilder output = new(value.Length + (16 * matches.Count));
        int copiedTo = 0;
        foreach ((int start, int length, string to) in matches)
        {
            output.Append(value, copiedTo, start - copiedTo).Append(to);
            copiedTo = start + length;
        }

        return output.Append(value, copiedTo, value.Length - copiedTo).ToString();
    }

    /// <summary>
    /// Re-encodes one matched string token: the characters outside the folders
    /// are copied as the file wrote them (escapes included), the new folders
    /// are written fresh and escaped, and the quotation marks stay. The match
    /// offsets are character positions (<see cref="FolderMatches"/>).
    /// </summary>
    /// <param name="raw">The token as it is written, quotation marks excluded.</param>
    /// <param name="value">The decoded string, which the match offsets count its characters in.</param>
    /// <param name="matches">The folders found in it, in order, none overlapping.</param>
    /// <returns>The whole token, quotation marks included.</returns>
    private static byte[] RewriteToken(ReadOnlySpan<byte> raw, string value, List<FolderMatch> matches)
    {
        int[]? offsets = CharOffsets(raw, value.Length);
        if (offsets is null)
        {
            // The raw bytes do not map onto the decoded characters: the whole
            // string is written fresh instead.
            return JsonSerializer.SerializeToUtf8Bytes(Replace(value, matches), StringWriting);
        }

        ArrayBufferWriter<byte> output = new(raw.Length + 2 + (16 * matches.Count));
        output.Write("\""u8);
        int copiedTo = 0;
        foreach ((int start, int length, string to) in matches)
        {
            // Text between matches is copied raw, so escapes the file used there survive
            // unchanged.
            output.Write(raw[copiedTo..offsets[start]]);
            output.Write(JsonEncodedText.Encode(to, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).EncodedUtf8Bytes);
            // The match ends at character start + length, so its raw end is that character's
            // starting byte, or raw.Length when the match runs to the end.
            copiedTo = offsets[start + length];
        }

        output.Write(raw[copiedTo..]);
        output.Write("\""u8);
        return output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// For each decoded character, the index of the raw byte that starts the
    /// escape sequence or the UTF-8 sequence it comes from, with the
    /// one-past-the-end offset for the whole length. A <c>\uXXXX</c> escape
    /// is one character, any other escape too, and a four-byte UTF-8 sequence
    /// two; null when the raw bytes do not come to <paramref name="length"/>
    /// characters.
    /// </summary>
    private static int[]? CharOffsets(ReadOnlySpan<byte> raw, int length)
    {
        int[] offsets = new int[length + 1];
        int characters = 0;
        int index = 0;
        while (index < raw.Length)
        {
            byte lead = raw[index];
            int produced = 1;
            int width;
            if (lead == '\\')
            {
                width = index + 1 < raw.Length && raw[index + 1] == 'u' ? "\\uXXXX".Length : 2;
            }
            else if (lead < 0x80)
            {
                width = 1;
            }
            else if (lead < 0xE0)
            {
                width = 2;
            }
            else if (lead < 0xF0)
            {
                width = 3;
            }
            else
            {
                // A four-byte UTF-8 sequence decodes to a surrogate pair, so it produces two
                // characters. Example: one emoji is 4 raw bytes and 2 decoded characters, both
                // mapped to the same raw offset.
                width = 4;
                produced = 2;
            }

            // More characters than the decoded string holds means the raw bytes and the decoded
            // text disagree; returning null makes the caller re-serialise the whole string
            // instead.
            if (characters + produced > length)
            {
                return null;
            }

            // Both halves of a surrogate pair start at the same raw byte.
            for (int half = 0; half < produced; half++)
            {
                offsets[characters++] = index;
            }

            index += width;
        }

        // Both counts must land exactly: a truncated sequence at the end would leave index past
        // raw.Length or too few characters.
        if (characters != length || index != raw.Length)
        {
            return null;
        }

        // The end offset lets a match that reaches the last character slice up to the end of the
        // raw bytes.
        offsets[length] = raw.Length;
        return offsets;
    }

    private static bool SamePath(ReadOnlySpan<char> value, string folder, bool windows)
    {
        if (!windows)
        {
            return value.SequenceEqual(folder.AsSpan());
        }

        for (int index = 0; index < folder.Length; index++)
        {
            // Both sides map '/' to '\' and are upper-cased invariantly, so "c:/programdata/aegis"
            // matches "C:\ProgramData\Aegis". The caller has already checked that the span is as
            // long as the folder.
            char left = value[index] == '/' ? '\\' : char.ToUpperInvariant(value[index]);
            char right = folder[index] == '/' ? '\\' : char.ToUpperInvariant(folder[index]);
            if (left != right)
            {
                return false;
            }
        }

        return true;
    }
}

using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Deception;

/// <summary>
/// The deception settings (the <c>decoys</c> object of the setup). They cover decoy accounts that
/// nobody uses, decoy files in a backup folder, decoy ports, and a greeting per decoy port. They
/// also cover an optional share of the decoy folder and an optional fake saved login that points
/// at one of the decoy ports. <see cref="Default"/> turns on the decoy accounts only.
/// </summary>
public sealed record DecoySettings(bool Accounts, IReadOnlyList<string> AccountNames, bool Files,
                            string? FileDirectory, IReadOnlyList<string> IgnorePrograms, IReadOnlyList<int> Ports) {

    /// <summary>The most decoy account names a setup may list.</summary>
    public const int MaxAccountNames = 64;

    /// <summary>The most decoy ports a setup may list.</summary>
    public const int MaxPorts = 16;

    /// <summary>The most programs a setup may list in <see cref="IgnorePrograms"/>.</summary>
    public const int MaxIgnorePrograms = 32;

    /// <summary>The default decoy folder on Windows.</summary>
    public const string WindowsDirectory = @"C:\IT-Backup";

    /// <summary>The default decoy folder on Linux.</summary>
    public const string LinuxDirectory = "/srv/it-backup";

    /// <summary>The category of the credential-use alert.</summary>
    public const string HoneyCredentialCategory = "deception.honey_credential";

    /// <summary>The fake saved credential: the account name in it.</summary>
    public const string HoneyCredentialUser = "svc_backup";

    /// <summary>The fake saved credential: the host alias in it.</summary>
    public const string HoneyCredentialAlias = "nas-backup-01";

    /// <summary>
    /// A greeting per decoy port (<c>"banners": {"2222": "ssh"}</c>): each key is one of
    /// <see cref="Ports"/>, each value one of <see cref="BannerKinds"/>.
    /// </summary>
    public IReadOnlyDictionary<int, string> Banners { get; init; } = new SortedDictionary<int, string>();

    /// <summary>The account names used when the setup names none.</summary>
    public static IReadOnlyList<string> DefaultAccountNames { get; } = [
        "administrator", "admin", "test", "user", "guest", "support", "backup", "demo", "oracle",
        "postgres", "mysql", "ftpuser", "ubuntu", "pi", "scanner", "svc_backup", "it_admin", "vpn_admin", "sql_admin"];

    /// <summary>The greeting kinds a banner may name.</summary>
    public static IReadOnlyList<string> BannerKinds { get; } = ["ssh", "ftp", "smtp", "telnet"];

    /// <summary>The settings when the setup has no decoys object: decoy accounts only.</summary>
    public static DecoySettings Default { get; } =
        new(true, DefaultAccountNames, false, null, Array.Empty<string>(), Array.Empty<int>());

    /// <summary>
    /// The decoy share (<c>"share": "Finance$"</c>): the decoy folder also shown as a network share.
    /// Needs <see cref="Files"/>; <c>null</c> when there is none.
    /// </summary>
    public string? Share { get; init; }

    /// <summary>
    /// The decoy port a fake saved login points at (one of <see cref="Ports"/>); <c>null</c> writes
    /// none. That port gets an ssh banner unless <see cref="Banners"/> names another.
    /// </summary>
    public int? CredentialPort { get; init; }

    /// <summary>The decoy folder: <see cref="FileDirectory"/> or the default for the platform.</summary>
    public string Directory(bool windows) => this.FileDirectory ?? (windows? WindowsDirectory : LinuxDirectory);

    /// <summary>
    /// Reads the decoys object.
    /// </summary>
    /// <exception cref="ArgumentException">an entry is not of the kind it has to be</exception>
    public static DecoySettings FromJson(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("decoys must be an object");
        // Unknown names are refused up front, so a misspelt key such as "port" is reported instead
        // of being silently ignored.
        foreach (var property in value.EnumerateObject()) {
            switch (property.Name) {
                case "_comment":
                case "accounts":
                case "account_names":
                case "files":
                case "ports":
                case "share":
                case "file_directory":
                case "ignore_programs":
                case "banners":
                case "credentials":
                    break;
                default:
                    throw new ArgumentException($"decoys.{property.Name} is not a known setting");
            }
        }
        // Accounts default to on and files to off: a missing "accounts" keeps the one trap Default
        // turns on.
        bool accounts = !value.TryGetProperty("accounts", out var accountsElement) || Boolean(accountsElement, "decoys.accounts");
        // Which account names to decoy: the well-known bait when the setup names none.
        IReadOnlyList<string> accountNames = value.TryGetProperty("account_names", out var accountNamesElement)
            ? AccountNameList(accountNamesElement) : DefaultAccountNames;
        bool files = value.TryGetProperty("files", out var filesElement) && Boolean(filesElement, "decoys.files");
        string? folder = null;
        if (value.TryGetProperty("file_directory", out var directoryElement)) {
            // A non-string value becomes null here so it falls into the same error as an empty or
            // relative path.
            folder = directoryElement.ValueKind == JsonValueKind.String ? directoryElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || folder.Length > 200)
                throw new ArgumentException("decoys.file_directory must be an absolute path (at most 200 characters)");
            // Trimming the last separator keeps "/srv/bait/" and "/srv/bait" the same folder, but
            // a root like "C:\" is left as it is.
            folder = Path.TrimEndingDirectorySeparator(folder);
        }
        var ignore = value.TryGetProperty("ignore_programs", out var ignoreElement) ? IgnoreList(ignoreElement) : Array.Empty<string>();
        // Ports are read before banners and credentials because both are checked against this
        // sorted, de-duplicated list.
        var ports = value.TryGetProperty("ports", out var portsElement) ? PortList(portsElement) : Array.Empty<int>();
        var banners = new SortedDictionary<int, string>();
        if (value.TryGetProperty("banners", out var bannersElement)) {
            if (bannersElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("decoys.banners must map decoy ports to a greeting, like {\"2222\": \"ssh\"}");
            foreach (var property in bannersElement.EnumerateObject()) {
                // A non-string greeting becomes "" so it fails the kind check below with the kind
                // message rather than crashing.
                string kind = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : "";
                // NumberStyles.None refuses signs, spaces and leading "+", so " 2222" or "+2222"
                // is not taken as port 2222.
                if (!int.TryParse(property.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int bannerPort)
                    || !ports.Contains(bannerPort))
                    throw new ArgumentException($"decoys.banners.{Printable(property.Name)} must be one of the ports in decoys.ports");
                if (!BannerKinds.Contains(kind, StringComparer.Ordinal))
                    throw new ArgumentException($"decoys.banners.{bannerPort} must be \"ssh\", \"ftp\", \"smtp\" or \"telnet\"");
                // JSON object keys may repeat; the last greeting for a port wins.
                banners[bannerPort] = kind;
            }
        }
        // A share name: 1 to 40 letters, digits, '-' or '_'.
        string? share = null;
        // false and null both mean no share, so a setup can switch the share off without deleting
        // the key.
        if (value.TryGetProperty("share", out var shareElement) && shareElement.ValueKind is not (JsonValueKind.False or JsonValueKind.Null)) {
            share = shareElement.ValueKind == JsonValueKind.String ? shareElement.GetString() : null;
            if (share is null || share.Length is < 1 or > 40 || !share.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                throw new ArgumentException("decoys.share must be a share name of 1 to 40 letters, digits, '-' or '_' (or false)");
            // Checked after the name so a malformed name is reported first, even when files is
            // off.
            if (!files)
                throw new ArgumentException("decoys.share needs decoys.files: the share is the bait folder");
        }
        int? credentialPort = null;
        if (value.TryGetProperty("credentials", out var credentialsElement) && credentialsElement.ValueKind is not (JsonValueKind.False or JsonValueKind.Null)) {
            // TryGetInt32 refuses 22.5 or values past int range; the port must also be one of the
            // decoy ports so the login leads to a listener.
            if (credentialsElement.ValueKind != JsonValueKind.Object || !credentialsElement.TryGetProperty("port", out var port)
                || port.ValueKind != JsonValueKind.Number || !port.TryGetInt32(out int portNumber) || !ports.Contains(portNumber))
                throw new ArgumentException("decoys.credentials must be {\"port\": N} with N one of the ports in decoys.ports");
            // Extra keys are checked only after the port is known valid, so a missing port gives
            // the port message.
            foreach (var property in credentialsElement.EnumerateObject())
                if (property.Name is not ("_comment" or "port"))
                    throw new ArgumentException($"decoys.credentials.{property.Name} is not a known setting");
            credentialPort = portNumber;
            // TryAdd keeps a greeting the setup chose for that port and only fills in ssh when
            // none was named; e.g. banners {"2222":"ftp"} stays ftp.
            banners.TryAdd(portNumber, "ssh"); // the fake saved login points at an SSH listener
        }
        return new DecoySettings(accounts, accountNames, files, folder, ignore, ports) {
            Banners = banners, Share = share, CredentialPort = credentialPort,
        };
    }

    // A bounded copy of a setup name for an error message: printable ASCII, 40 characters at most.
    private static string Printable(string text) {
        // Only space through '~' is kept, so tabs, newlines and non-ASCII are dropped before the
        // 40-character cut.
        string kept = new(text.Where(character => character is >= ' ' and <= '~').ToArray());
        return kept.Length > 40 ? kept[..40] : kept;
    }

    /// <summary>
    /// Whether a string is a decoy account name the tools may log and write down: 1 to 32 characters
    /// of letters (ASCII case normalised by the caller), digits, <c>.</c>, <c>-</c>, <c>_</c>, and a
    /// single <c>$</c> at the end (a trap machine account).
    /// </summary>
    public static bool ValidAccountName(string name) {
        // The '$' test uses the index, so "pc01$" passes while "pc$01" and "$" followed by
        // anything fail; a lone "$" passes as length 1.
        return !string.IsNullOrEmpty(name) && name.Length <= 32 && name
            .Select((c, index) => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'
                || (c is '$' && index == name.Length - 1))
            .All(ok => ok);
    }

    // A strict boolean: true or false and nothing else.
    private static bool Boolean(JsonElement value, string name) => value.ValueKind switch {
        JsonValueKind.True => true, JsonValueKind.False => false,
        _ => throw new ArgumentException($"{name} must be true or false"),
    };

    // The decoy account names: present must be a list of up to 64 valid names (lower-cased,
    // de-duplicated, kept in the given order).
    private static IReadOnlyList<string> AccountNameList(JsonElement value) {
        // The length is checked before de-duplication, so 65 entries fail even if only a few are
        // distinct.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaxAccountNames)
            throw new ArgumentException($"decoys.account_names must be a list of up to {MaxAccountNames} account names (letters, digits, . - _)");
        var names = new List<string>();
        foreach (var entry in value.EnumerateArray()) {
            string? name = entry.ValueKind == JsonValueKind.String ? entry.GetString() : null;
            // A non-string entry gives null here, which ValidAccountName refuses through
            // IsNullOrEmpty.
            if (!ValidAccountName(name!))
                throw new ArgumentException($"decoys.account_names must be a list of up to {MaxAccountNames} account names (letters, digits, . - _)");
            names.Add(name!.ToLowerInvariant());
        }
        // Lower-casing first makes "Admin" and "admin" collapse to one; Distinct keeps the first
        // occurrence's position.
        return names.Distinct(StringComparer.Ordinal).ToArray();
    }

    // The programs to ignore: a list of up to 32 full paths, and nothing else.
    private static IReadOnlyList<string> IgnoreList(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaxIgnorePrograms)
            throw new ArgumentException($"decoys.ignore_programs must be a list of up to {MaxIgnorePrograms} full program paths");
        var paths = new List<string>();
        foreach (var entry in value.EnumerateArray()) {
            string? path = entry.ValueKind == JsonValueKind.String ? entry.GetString() : null;
            // Paths are kept as written, with no case folding or de-duplication.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Length > 260)
                throw new ArgumentException($"decoys.ignore_programs must be a list of up to {MaxIgnorePrograms} full program paths");
            paths.Add(path);
        }
        return paths;
    }

    // The decoy ports: a list of up to 16 TCP ports (1 to 65535), unique and in increasing order.
    private static IReadOnlyList<int> PortList(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaxPorts)
            throw new ArgumentException($"decoys.ports must be a list of up to {MaxPorts} TCP port numbers (1 to 65535)");
        var numbers = new List<int>();
        foreach (var entry in value.EnumerateArray()) {
            if (entry.ValueKind != JsonValueKind.Number || !entry.TryGetInt32(out int port) || port is < 1 or > 65535)
                throw new ArgumentException($"decoys.ports must be a list of up to {MaxPorts} TCP port numbers (1 to 65535)");
            numbers.Add(port);
        }
        // Duplicates are dropped and the list sorted, so [2222, 21, 2222] becomes [21, 2222].
        return numbers.Distinct().Order().ToArray();
    }
}

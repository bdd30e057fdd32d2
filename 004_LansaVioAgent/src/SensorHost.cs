using System.Security.Principal;
using System.Text.Json;

namespace LansaVio.Agent;

/// <summary>
/// Runs the sensor loop until the token is cancelled or the loop ends without
/// asking for a reload. When the loop asks for a reload, the configuration is
/// loaded again from the same path and a new loop starts in the same process.
/// </summary>
public static class SensorHost
{
    public static async Task RunAsync(AgentConfiguration configuration, AgentLog log, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(log);
        var licenseReloads = new LicenseReloads();
        while (true)
        {
            // A reload restarts the loop in place (same process); the license reload
            // state carries across loops.
            var loop = new SensorLoop(configuration, log, licenseReloads);
            await loop.RunAsync(token).ConfigureAwait(false);
            // Cancellation wins over a reload request, so a reload that asks to restart during
            // shutdown does not start a new loop.
            if (!loop.ReloadRequested || token.IsCancellationRequested)
            {
                return;
            }
            // The new configuration comes from the path the old one was loaded from; if Load
            // throws, RunAsync ends with that exception.
            configuration = AgentConfiguration.Load(configuration.Path);
            log.Write($"configuration loaded again: sensor {configuration.SensorId}, mode {configuration.Mode}");
        }
    }
}

/// <summary>
/// An enrollment request: the server to enroll with, the one-time code the
/// server printed, the server cert's fingerprint (the pin), and optionally the
/// sensor id to claim. Sources: --server/--code/--fingerprint (with
/// --sensor-id); --from-file, which reads a NAME=value file with
/// LANSAVIO_SERVER, LANSAVIO_ENROLL_CODE, LANSAVIO_SERVER_FINGERPRINT and
/// LANSAVIO_SENSOR_ID; or the install options
/// --enroll-server/--enroll-code/--enroll-fingerprint.
/// </summary>
public sealed class EnrollmentRequest
{
    public const string ServerVariable = "LANSAVIO_SERVER";
    public const string CodeVariable = "LANSAVIO_ENROLL_CODE";
    public const string FingerprintVariable = "LANSAVIO_SERVER_FINGERPRINT";
    public const string SensorIdVariable = "LANSAVIO_SENSOR_ID";
    // The device port assumed when the server is given without one.
    public const int DefaultConsolePort = 8443;
    public const string InstallServerOption = "--enroll-server";
    public const string InstallCodeOption = "--enroll-code";
    public const string InstallFingerprintOption = "--enroll-fingerprint";

    // The code alphabet (no 0/O, no 1/I); a code is 26 symbols from it.
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int CodeSymbols = 26;
    private const int MaxFileBytes = 4096;

    private EnrollmentRequest(Uri server, string code, string fingerprint, string? sensorId)
    {
        Server = server;
        Code = code;
        Fingerprint = fingerprint;
        SensorId = sensorId;
    }

    public Uri Server { get; }
    public string Code { get; }
    public string Fingerprint { get; }
    public string? SensorId { get; }

    /// <summary>
    /// An operator-entered request, normalised: server as https, code uppercase
    /// (separators optional), fingerprint normalised by the enrollment client,
    /// sensor id checked against the wire pattern. Invalid input throws an
    /// ArgumentException with a readable sentence.
    /// </summary>
    public static EnrollmentRequest Create(string server, string code, string fingerprint, string? sensorId = null)
    {
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new ArgumentException("the LansaVio server is required (host:port, or the https:// address lansavio-server printed)");
        }
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("the enrollment code is required");
        }
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            throw new ArgumentException("the server fingerprint is required (sha256:..., printed by lansavio-server)");
        }
        if (sensorId is not null)
        {
            try
            {
                LansaVio.Core.Protocol.CorrelationConstants.SafeSensorIdPublic(sensorId);
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("the sensor id must be 1 to 128 letters, digits, '.', '_' or '-', starting with a letter or digit");
            }
        }
        return new EnrollmentRequest(ServerUri(server), NormalizeCode(code), LansaVio.Core.Enrollment.EnrollmentClient.NormalizeFingerprint(fingerprint), sensorId);
    }

    /// <summary>
    /// The server as host:port (IPv6 in brackets, like [2001:db8::10]:8443) or
    /// any https:// address. Host and port only: no query, fragment or user part.
    /// Defaults to the device port over https.
    /// </summary>
    public static Uri ServerUri(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        string trimmed = value.Trim();
        Uri uri;
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri!) || uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("the LansaVio server must be host:port (for example lansavio.example.com:8443) or an https:// address");
            }
        }
        else
        {
            if (trimmed.Length == 0 || trimmed.IndexOfAny(new[] { '/', '?', '#', '@', ' ' }) >= 0)
            {
                throw new ArgumentException("the LansaVio server must be host:port (for example lansavio.example.com:8443) or an https:// address");
            }
            // Inside brackets the port follows "]:", since the address itself has colons;
            // "[2001:db8::10]" alone gets the default port.
            bool hasPort = trimmed.StartsWith('[') ? trimmed.IndexOf("]:", StringComparison.Ordinal) > 0 : trimmed.Contains(':', StringComparison.Ordinal);
            // Only one colon is allowed outside brackets; "fe80::1" would otherwise have its last
            // part read as the port, so bare IPv6 is refused here rather than misparsed.
            if (!trimmed.StartsWith('[') && trimmed.IndexOf(':', StringComparison.Ordinal) != trimmed.LastIndexOf(':'))
            {
                throw new ArgumentException("the LansaVio server must be host:port (for example lansavio.example.com:8443) or an https:// address; put an IPv6 address in brackets, like [2001:db8::10]:8443");
            }
            // The trailing "/" makes the parsed form end at the port, so anything after it would
            // show up as path and not as host.
            if (!Uri.TryCreate("https://" + trimmed + (hasPort ? "" : ":" + DefaultConsolePort.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "/", UriKind.Absolute, out uri!))
            {
                throw new ArgumentException("the LansaVio server must be host:port (for example lansavio.example.com:8443) or an https:// address");
            }
        }
        if (uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new ArgumentException("the LansaVio server must be host:port (for example lansavio.example.com:8443) or an https:// address");
        }
        // Self-built so the stored text is deterministic.
        return new Uri("https://" + uri.Host + ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/");
    }

    /// <summary>
    /// The enrollment code, with or without the printed separators: 26 symbols
    /// from the code alphabet (no 0, 1, I or O). Returned in the printed
    /// XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XX form.
    /// </summary>
    public static string NormalizeCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        var symbols = new System.Text.StringBuilder(CodeSymbols);
        string trimmed = code.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Spaces and dashes may appear anywhere and in any number; "abcd efgh-..." and the
            // fully joined form both normalise the same.
            if (c == ' ' || c == '-')
            {
                continue;
            }
            char upper = char.ToUpperInvariant(c);
            // Checking the count before appending stops an over-long code at its 27th symbol, so
            // the sum of valid symbols never exceeds 26.
            if (symbols.Length >= CodeSymbols || CodeAlphabet.Contains(upper, StringComparison.Ordinal) == false)
            {
                throw new ArgumentException("the enrollment code must be the 26 letters and digits lansavio-server printed (XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XX; it has no 0, 1, I or O)");
            }
            symbols.Append(upper);
        }
        if (symbols.Length != CodeSymbols)
        {
            throw new ArgumentException("the enrollment code must be the 26 letters and digits lansavio-server printed (XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XX)");
        }
        var printed = new System.Text.StringBuilder(32);
        for (int group = 0; group < CodeSymbols; group++)
        {
            // Groups of four from the start: 26 symbols give six groups of four and a last group
            // of two, 31 characters in all.
            if (group > 0 && group % 4 == 0)
            {
                printed.Append('-');
            }
            printed.Append(symbols[group]);
        }
        return printed.ToString();
    }

    /// <summary>
    /// The request a command's options form: either --from-file (a NAME=value
    /// file) which carries the server, code and fingerprint, or
    /// --server/--code/--fingerprint directly, not combined; --sensor-id goes
    /// with either.
    /// </summary>
    public static EnrollmentRequest? FromOptions(IReadOnlyDictionary<string, string> options, TextWriter? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.TryGetValue("--from-file", out var path))
        {
            foreach (string clash in new[] { "--server", "--code", "--fingerprint" })
            {
                if (options.ContainsKey(clash))
                {
                    throw new ArgumentException("--from-file holds the server, the code and the fingerprint; leave out " + clash);
                }
            }
            var fromFile = FromEnvironmentFile(path, warnings);
            // The file's values are validated again through Create with the new sensor id, which
            // replaces any LANSAVIO_SENSOR_ID from the file.
            return options.TryGetValue("--sensor-id", out var newSensorId)
                ? Create(fromFile.Server.ToString(), fromFile.Code, fromFile.Fingerprint, newSensorId)
                : fromFile;
        }
        // Without --from-file all three direct options must be present; a missing one throws
        // "--name is required" before any value is checked.
        return Create(Value(options, "--server"), Value(options, "--code"), Value(options, "--fingerprint"),
            options.TryGetValue("--sensor-id", out var sensorId) ? sensorId : null);
    }

    /// <summary>
    /// The enrollment request in an install command's --enroll-* options; null
    /// when the command carries none. All three or none.
    /// </summary>
    public static EnrollmentRequest? FromInstallOptions(IReadOnlyDictionary<string, string> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        int given = 0;
        foreach (string option in new[] { InstallServerOption, InstallCodeOption, InstallFingerprintOption })
        {
            // An option given as only whitespace counts as not given, so it neither starts nor
            // completes the all-three rule.
            if (options.TryGetValue(option, out var value) && value.Trim().Length > 0)
            {
                given++;
            }
        }
        if (given == 0)
        {
            return null;
        }
        if (given != 3)
        {
            throw new ArgumentException("LANSAVIO_SERVER, LANSAVIO_ENROLL_CODE and LANSAVIO_SERVER_FINGERPRINT (--enroll-server, --enroll-code, --enroll-fingerprint) go together: give all three or none");
        }
        return Create(options[InstallServerOption], options[InstallCodeOption], options[InstallFingerprintOption]);
    }

    /// <summary>
    /// A NAME=value file (systemd EnvironmentFile style): LANSAVIO_SERVER,
    /// LANSAVIO_ENROLL_CODE, LANSAVIO_SERVER_FINGERPRINT, LANSAVIO_SENSOR_ID;
    /// blank lines, # comments, a surrounding pair of double or single quotes and
    /// an "export " prefix are allowed. Every value is validated like its own
    /// command-line form. A warning is written when the file can be read or
    /// written by other accounts.
    /// </summary>
    public static EnrollmentRequest FromEnvironmentFile(string path, TextWriter? warnings = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new ArgumentException("no preseed file at " + path);
        }
        // The size limit is checked before reading, so an oversized file is refused without
        // loading it.
        if (info.Length > MaxFileBytes)
        {
            throw new ArgumentException(path + " is larger than a preseed file can be (4 KiB)");
        }
        // Only a warning, and only when a writer is passed: the file is still read whatever its
        // mode. On Windows the mode is not checked.
        if (!OperatingSystem.IsWindows() &&
            (File.GetUnixFileMode(path) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) != 0 &&
            warnings is not null)
        {
            warnings.WriteLine("warning: " + path + " can be read by other accounts; it holds the enrollment code (use mode 0600)");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        int lineNumber = 0;
        foreach (string raw in File.ReadAllLines(path))
        {
            lineNumber++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            // The export prefix is removed after the comment test, so "export # x" is read as a
            // setting line, not as a comment.
            if (line.StartsWith("export ", StringComparison.Ordinal))
            {
                line = line["export ".Length..].TrimStart();
            }
            int equalsIndex = line.IndexOf('=', StringComparison.Ordinal);
            string where = path + " line " + lineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A line starting with '=' has an empty name and is refused along with lines that have
            // no '='.
            if (equalsIndex <= 0)
            {
                throw new ArgumentException(where + " is not NAME=value");
            }
            string name = line[..equalsIndex].Trim();
            string value = line[(equalsIndex + 1)..].Trim();
            // Only one matching outer pair is removed; a value with just an opening quote keeps
            // it.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
            {
                value = value[1..^1];
            }
            if (name is not (ServerVariable or CodeVariable or FingerprintVariable or SensorIdVariable))
            {
                // The name is passed through SafeText with a limit of 64 before it goes into the
                // message, so a long or odd name cannot flood the error text.
                throw new ArgumentException(where + ": " + LansaVio.Core.Protocol.TextRules.SafeText(name, 64) + " is not a preseed setting (" + ServerVariable + ", " + CodeVariable + ", " + FingerprintVariable + ", " + SensorIdVariable + ")");
            }
            // A repeated name is an error even when both values agree, so which one counts is
            // never in doubt.
            if (!values.TryAdd(name, value))
            {
                throw new ArgumentException(where + ": " + name + " is given twice");
            }
        }
        foreach (string required in new[] { ServerVariable, CodeVariable, FingerprintVariable })
        {
            // A required name given as empty (NAME= or NAME="") counts as missing.
            if (!values.TryGetValue(required, out var v) || v.Length == 0)
            {
                throw new ArgumentException(path + " has no " + required);
            }
        }
        return Create(values[ServerVariable], values[CodeVariable], values[FingerprintVariable],
            values.TryGetValue(SensorIdVariable, out var id) && id.Length > 0 ? id : null);
    }

    /// <summary>The same server, code and fingerprint with another sensor id.</summary>
    public EnrollmentRequest WithSensorId(string sensorId) => Create(Server.ToString(), Code, Fingerprint, sensorId);

    public override string ToString() => "server " + Server + ", fingerprint " + Fingerprint + (SensorId is null ? "" : ", sensor " + SensorId);

    private static string Value(IReadOnlyDictionary<string, string> options, string name)
    {
        if (!options.TryGetValue(name, out var value))
        {
            throw new ArgumentException(name + " is required");
        }
        return value;
    }
}

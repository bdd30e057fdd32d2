using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Core.Support;

namespace LansaVio.Agent;

/// <summary>
/// The options a sensor's support operations take. The defaults are the production
/// setup, and the settable values are seams for tests.
/// </summary>
public sealed class SensorSupportOptions
{
    public string VendorKeyPem { get; init; } =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n";
    public string? PinnedFingerprint { get; init; }
    public TimeProvider Time { get; init; } = TimeProvider.System;
    public TimeSpan NetworkTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The elevated-process answer. When it is null, the running process is asked
    /// instead.
    /// </summary>
    public bool? Elevated { get; init; }

    public bool IsElevated
    {
        get
        {
            var elevated = Elevated;
            if (elevated is null)
            {
                // Only a null setting falls back to the process; an explicit false is honoured
                // even in an elevated process.
                return Environment.IsPrivilegedProcess;
            }
            return elevated.GetValueOrDefault();
        }
    }

    public Func<bool>? SysmonAvailable { get; init; }
    public Func<bool>? EventLogRegistered { get; init; }
    public ICommandRunner Runner { get; init; } = SupportFacts.DefaultRunner;
}

/// <summary>
/// The per-host file layout that the support verbs read. It comes from the
/// configuration file when that file can be read. Otherwise the paths are read
/// leniently from the raw file, and failing that the platform defaults are used.
/// </summary>
public sealed class SensorLayout
{
    public const string WindowsServiceName = "LansaVio";
    public const string LinuxUnit = "lansavio-sensor";

    private SensorLayout(
        string configPath,
        AgentConfiguration? configuration,
        string? error,
        string stateDirectory,
        string licenseFile,
        IReadOnlyList<string> privateDirectories)
    {
        ConfigPath = configPath;
        Configuration = configuration;
        ConfigurationError = error;
        StateDirectory = stateDirectory;
        LicenseFile = licenseFile;
        PrivateDirectories = privateDirectories;
    }

    public string ConfigPath { get; }
    public AgentConfiguration? Configuration { get; }
    /// <summary>Why the configuration could not be read, when it could not.</summary>
    public string? ConfigurationError { get; }
    public string StateDirectory { get; }
    public string LicenseFile { get; }
    public IReadOnlyList<string> PrivateDirectories { get; }
    /// <summary>
    /// Without a readable configuration, the stop file falls back to response/STOP under the
    /// resolved state directory.
    /// </summary>
    public string StopFile => Configuration?.Response?.StopFile ?? Path.Combine(StateDirectory, "response", "STOP");
    public string StatusFile => Path.Combine(StateDirectory, "status.json");

    public static string DefaultConfigurationPath()
        => !OperatingSystem.IsWindows()
            ? "/etc/lansavio-sensor/agent.json"
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                WindowsServiceName,
                "agent.json");

    private static string DefaultStateDirectory()
        => !OperatingSystem.IsWindows()
            ? "/var/lib/lansavio-sensor/state"
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                WindowsServiceName,
                "state");

    /// <summary>
    /// Resolve the layout for a configuration path, or for the default one when none
    /// is given. A configuration that cannot be read becomes
    /// <see cref="ConfigurationError"/>, not an exception.
    /// </summary>
    public static SensorLayout Resolve(string? configPath)
    {
        // The path is made absolute first, so the error messages and the directory-relative
        // defaults name a real location.
        var fullPath = Path.GetFullPath(configPath ?? DefaultConfigurationPath());
        var directory = Path.GetDirectoryName(fullPath)!;
        AgentConfiguration? configuration = null;
        string? error = null;
        if (!File.Exists(fullPath))
        {
            error = "no configuration file at " + fullPath;
        }
        else
        {
            try
            {
                configuration = AgentConfiguration.Load(fullPath);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or JsonException
                or CorrelationException or UnauthorizedAccessException or FormatException or CryptographicException)
            {
                error = exception is UnauthorizedAccessException
                    ? $"cannot read {fullPath} (run as an administrator or root)"
                    : exception.Message;
            }
        }
        // Each path tries the strict configuration, then the raw file's key, then the platform
        // default, in that order.
        var stateDirectory = configuration?.StateDirectory
            ?? Lenient(fullPath, "state_dir")
            ?? DefaultStateDirectory();
        var licenseFile = configuration?.LicenseFile
            ?? Lenient(fullPath, "license_file")
            ?? Path.Combine(directory, "license.json");
        // The configuration directory's private folder is always listed; a TLS key directory is
        // added only when it differs, ignoring case.
        var privateDirectories = new List<string> { Path.Combine(directory, "private") };
        var tlsKeyFile = configuration?.Correlation?.TlsKeyFile;
        if (tlsKeyFile is not null)
        {
            var keyDirectory = Path.GetDirectoryName(Path.GetFullPath(tlsKeyFile));
            if (keyDirectory is not null && !privateDirectories.Contains(keyDirectory, StringComparer.OrdinalIgnoreCase))
            {
                privateDirectories.Add(keyDirectory);
            }
        }
        return new SensorLayout(
            fullPath,
            configuration,
            error is null ? null : DoctorReport.Outside(error),
            stateDirectory,
            licenseFile,
            privateDirectories);
    }

    /// <summary>A fully qualified path under <paramref name="key"/> in a configuration that may not load strictly.</summary>
    private static string? Lenient(string path, string key)
    {
        try
        {
            using var document = JsonDocument.Parse(
                SupportFacts.ReadShared(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 16 });
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(key, out var value)
                && value.ValueKind == JsonValueKind.String
                && Path.IsPathFullyQualified(value.GetString())
                ? value.GetString()
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>The sensor's support verbs, each of which runs locally and offline.</summary>
internal static class AgentSupportCommand
{
    /// <summary>Text for the console's usage screen.</summary>
    public static readonly string[] Usage =
    [
        "       lansavio-agent doctor [--config <file>] [--json] [--fingerprint sha256:...]   (checks; exit 1 when one fails)",
        "       lansavio-agent support-bundle [--config <file>] [--out <file.zip>] [--include-findings N]",
        "                         (a zip for support: no keys, no credentials, secrets redacted; findings only with",
        "                          --include-findings, since they can name users and addresses)",
    ];

    private static int ParseFindingsLimit(string value)
    {
        // NumberStyles.None refuses signs, spaces and separators, so "+5" or " 5" are rejected
        // rather than read as 5.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count >= 1 && count <= SensorSupportBundle.MaxFindings)
        {
            return count;
        }
        throw new ArgumentException(
            $"--include-findings must be a number from 1 to {SensorSupportBundle.MaxFindings.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <returns>The exit code doctor computed; otherwise 0 with everything written.</returns>
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        // Options are name-value pairs after the verb. A missing value is refused,
        // because silently ignoring the last option would let a typo pick by accident
        // what an operator meant to choose on purpose.
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 1; index < args.Length; index++)
        {
            var key = args[index];
            // --json is the one flag with no value.
            if (key == "--json" && args[0] == "doctor")
            {
                options[key] = "";
                continue;
            }
            var accepted = args[0] == "doctor"
                ? key is "--config" or "--fingerprint"
                : key is "--config" or "--out" or "--include-findings";
            if (!accepted)
            {
                throw new ArgumentException($"unknown option for {args[0]}: {key}");
            }
            if (index + 1 >= args.Length)
            {
                throw new ArgumentException($"{key} needs a value");
            }
            // The pre-increment consumes the value, so a value beginning with "--" is taken as a
            // value, not checked as an option.
            if (!options.TryAdd(key, args[++index]))
            {
                throw new ArgumentException($"{key} may be given once");
            }
        }
        var layout = SensorLayout.Resolve(options.GetValueOrDefault("--config"));
        if (args[0] == "doctor")
        {
            options.TryGetValue("--fingerprint", out var fingerprint);
            if (fingerprint is not null)
            {
                // The fingerprint is normalised before the checks, so its spelling on the command
                // line does not affect the comparison.
                fingerprint = EnrollmentClient.NormalizeFingerprint(fingerprint);
            }
            var report = await SensorDoctor.RunAsync(layout, new SensorSupportOptions { PinnedFingerprint = fingerprint }, CancellationToken.None)
                .ConfigureAwait(false);
            // JSON carries the same findings.
            await output.WriteAsync(options.ContainsKey("--json")
                ? JsonSerializer.Serialize(report.ToJson(), new JsonSerializerOptions { WriteIndented = true }) + "\n"
                : report.ToText()).ConfigureAwait(false);
            return report.ExitCode;
        }
        // Zero means the bundle holds no findings; a positive count comes only from the bounded
        // parse.
        var includeFindings = 0;
        if (options.TryGetValue("--include-findings", out var rawIncludeFindings))
        {
            includeFindings = ParseFindingsLimit(rawIncludeFindings);
        }
        // The bundle uses the default options, so it never pins a fingerprint, even though doctor
        // can.
        var bundle = await SensorSupportBundle.BuildAsync(layout, new SensorSupportOptions(), includeFindings, CancellationToken.None).ConfigureAwait(false);
        var zipPath = bundle.Save(options.GetValueOrDefault("--out") ?? SupportBundle.DefaultPath("lansavio-agent", bundle.Created));
        await output.WriteAsync(bundle.Describe(zipPath)).ConfigureAwait(false);
        return 0;
    }
}

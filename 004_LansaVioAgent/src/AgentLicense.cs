using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LansaVio.Core.Licensing;

namespace LansaVio.Agent;

/// <summary>
/// The sensor's licence. Two sources sit behind one signature check: the file an
/// operator installs by hand, and the copy the server delivers over the response
/// channel, which is kept under the state directory.
///
/// <c>Receiver</c> adopts a delivered copy through the same check. 'license show'
/// reports the files as they are. 'license install' checks a file against the
/// verifier's public key before writing it; a licence that fails is refused, not
/// installed. The running sensor uses it at its next cycle.
/// </summary>
public static class AgentLicense
{
    /// <summary>The file the receiver keeps for a licence delivered over the response channel.</summary>
    public const string ServerCopyName = "license-from-server.json";

    /// <summary>The verbs' forms.</summary>
    public const string Usage =
        "lansavio-agent license show [--config <file>] | "
        + "lansavio-agent license install <file> [--config <file>]";

    /// <summary>
    /// The server-delivered copy under a state directory: the receiver's write target
    /// and one of the gate's sources.
    /// </summary>
    public static string ServerCopy(string stateDirectory)
    {
        // An empty state directory would combine to a bare file name in the working directory, so
        // it is refused here rather than resolved there.
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        return Path.Combine(stateDirectory, ServerCopyName);
    }

    /// <summary>The licence sources: the operator's file first, then the server's copy.</summary>
    public static IReadOnlyList<string> Files(string licenseFile, string stateDirectory)
        => [licenseFile, ServerCopy(stateDirectory)];

    /// <summary>
    /// One delivery, adopted through <see cref="LicenseFiles.Adopt"/> into the server
    /// copy under <paramref name="stateDirectory"/>.
    /// </summary>
    public static LicenseAdoptionResult Adopt(
        string licenseFile,
        string stateDirectory,
        string offered,
        string publicKeyPem,
        DateTimeOffset now)
        => LicenseFiles.Adopt(ServerCopy(stateDirectory), offered, Files(licenseFile, stateDirectory), publicKeyPem, now);

    /// <summary>
    /// The host's handler for a delivered licence. It adopts the copy and logs one line
    /// when that changed what is on disk. A delivery that cannot be kept because of an
    /// I/O, access or argument error is logged and discarded.
    /// </summary>
    public static Action<string> Receiver(AgentConfiguration configuration, AgentLog? log)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return Receiver(
            configuration.LicenseFile,
            configuration.StateDirectory,
            log,
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n",
            TimeProvider.System);
    }

    /// <summary>The receiver with its config-free inputs given — the tests' seam.</summary>
    public static Action<string> Receiver(
        string licenseFile,
        string stateDirectory,
        AgentLog? log,
        string publicKeyPem,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(licenseFile);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        ArgumentNullException.ThrowIfNull(time);
        return offered =>
        {
            try
            {
                // The clock is read per delivery, so a receiver built once keeps judging expiry
                // against the time each licence arrives.
                var result = Adopt(licenseFile, stateDirectory, offered, publicKeyPem, time.GetUtcNow());
                // Unchanged deliveries stay silent, since the server can push the same copy every
                // cycle and would otherwise fill the log.
                if (result.Outcome is not LicenseAdoption.NotNewer)
                {
                    log?.Write($"licence from the LansaVio server: {result}");
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only the exception type is logged, not its message, so the log line carries no
                // path or content from the failed write.
                log?.Write($"licence from the LansaVio server not kept: {exception.GetType().Name}");
            }
        };
    }

    /// <summary>
    /// The verbs, written for a console and returning its exit code. It returns 1 when
    /// 'show' finds the sensor unable to analyse or when 'install' refuses the licence.
    /// An argument mistake throws <see cref="ArgumentException"/>.
    /// </summary>
    public static int Run(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        string defaultConfiguration)
        => Run(
            args,
            output,
            error,
            defaultConfiguration,
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n",
            TimeProvider.System);

    /// <summary>The verbs with the verifier key and the clock given — the tests' seam.</summary>
    public static int Run(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        string defaultConfiguration,
        string publicKeyPem,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(defaultConfiguration);
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        ArgumentNullException.ThrowIfNull(time);
        // Both the verb group and a subcommand are required; "license" alone is an argument
        // mistake, not a default to 'show'.
        if (args.Count < 2 || args[0] != "license")
        {
            throw new ArgumentException("usage: " + Usage);
        }
        switch (args[1])
        {
            case "show":
            {
                var (report, enforced) = Show(
                    AgentConfiguration.Load(ConfigurationOption(args, 2) ?? defaultConfiguration),
                    publicKeyPem,
                    time.GetUtcNow());
                output.WriteLine(JsonSerializer.Serialize(report, Indented));
                // Exit 1 means the sensor cannot analyse now, not that the report failed; a
                // development build, which does not enforce, always exits 0.
                return enforced ? 0 : 1;
            }
            case "install":
            {
                // A dash here is an option where the file belongs, so "install --config x" is
                // refused instead of treating "--config" as the licence file.
                if (args.Count < 3 || args[2].StartsWith('-'))
                {
                    throw new ArgumentException(
                        "license install needs the licence file: " + Usage);
                }
                // The configuration loads before the file is read, so a bad --config fails before
                // anything about the licence is judged.
                var configuration = AgentConfiguration.Load(ConfigurationOption(args, 3) ?? defaultConfiguration);
                var bytes = ReadBounded(args[2]);
                try
                {
                    // The check runs on the exact bytes that will be written, so what is verified
                    // and what lands on disk cannot differ.
                    LicenseFiles.CheckInstall(bytes, publicKeyPem, time.GetUtcNow(), null);
                }
                catch (LicenseInstallException exception)
                {
                    error.WriteLine($"lansavio-agent: the licence was not installed: {exception.Message}; {configuration.LicenseFile} is unchanged");
                    return 1;
                }
                // Written only after the check passes; a refused licence returns above and leaves
                // the installed file untouched.
                LicenseFiles.WriteAtomic(configuration.LicenseFile, bytes);
                // The report is taken after the write, so it shows the new licence as the gate now
                // sees it.
                var (report, _) = Show(configuration, publicKeyPem, time.GetUtcNow());
                var result = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["installed"] = configuration.LicenseFile,
                    ["next"] = "the running sensor uses it at its next cycle, without a restart",
                };
                // Report keys are copied over "installed" and "next", so a status key of the same
                // name would replace them.
                foreach (var (key, value) in report)
                {
                    result[key] = value;
                }
                output.WriteLine(JsonSerializer.Serialize(result, Indented));
                return 0;
            }
            default:
                throw new ArgumentException(
                    $"unknown license command: {args[1]} ({Usage})");
        }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// One view of the gate: its status, every source's own verdict, and whether the
    /// sensor may analyse right now. That last answer decides the verb's exit code.
    /// </summary>
    static (SortedDictionary<string, object?> Report, bool Enforced) Show(
        AgentConfiguration configuration, string publicKeyPem, DateTimeOffset now)
    {
        // The operator's file comes before the server copy, in the same order as Files.
        var gate = new LicenseGate(configuration.LicenseFile, ServerCopy(configuration.StateDirectory), publicKeyPem);
        gate.Refresh(now);
        var report = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in gate.Status())
        {
            report[key] = value;
        }
        var files = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var file in Files(configuration.LicenseFile, configuration.StateDirectory))
        {
            // Each file is verified on its own, so the report shows a bad server copy even when
            // the operator's file carries the gate.
            files[file] = gate.Enforced
                ? LicenseStatus.Wire(LicenseVerifier.Verify(file, publicKeyPem, now).State)
                : "development";
        }
        report["files"] = files;
        // Unenforced means the sensor may always analyse; enforced, it may only while the current
        // licence is usable.
        return (report, !gate.Enforced || gate.Current.Usable);
    }

    /// <summary>The one option the verbs take: --config, exactly once, or none.</summary>
    static string? ConfigurationOption(IReadOnlyList<string> args, int from)
    {
        string? configuration = null;
        // Options are read as pairs from the given offset; an odd trailing word is caught by the
        // value check below.
        for (var index = from; index < args.Count; index += 2)
        {
            if (args[index] != "--config")
            {
                throw new ArgumentException($"unexpected argument: {args[index]} ({Usage})");
            }
            if (index + 1 >= args.Count)
            {
                throw new ArgumentException("--config needs a value");
            }
            if (configuration is not null)
            {
                throw new ArgumentException("--config may be given once");
            }
            configuration = args[index + 1];
        }
        return configuration;
    }

    /// <summary>A licence file, read up to one byte past a 16 KiB bound.</summary>
    static byte[] ReadBounded(string file)
    {
        var info = new FileInfo(file);
        if (!info.Exists)
        {
            throw new ArgumentException("no licence file at " + info.FullName);
        }
        using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // One byte past 16 KiB is read so the check can tell a file of exactly 16384 bytes from a
        // larger one cut short; a larger file comes back with 16385 bytes.
        var buffer = new byte[16384 + 1];
        var count = 0;
        int read;
        // Read may return fewer bytes than asked, so it loops until the buffer is full or the
        // stream ends; an empty file gives zero bytes.
        while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
        {
            count += read;
        }
        return buffer.AsSpan(0, count).ToArray();
    }
}

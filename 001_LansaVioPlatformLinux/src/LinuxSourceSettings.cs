/*
 * Turns the linux section of a configuration file into an immutable settings record and keeps
 * small JSON state files between read cycles. FromJson rejects unknown keys, checks each present
 * value's type and range through its Integer, Boolean and AbsolutePath helpers, and takes every
 * missing value from Default. HostPath maps a Linux path under a configurable Root. LinuxState
 * reads maps and typed values leniently, returning empty or null on IO or JSON errors, and writes
 * them through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace LansaVio.Platform.Linux
{
    /// <summary>The <c>linux</c> section of a configuration file.</summary>
    public sealed record LinuxSourceSettings(LinuxLogMode Logs, string? Journalctl,
        IReadOnlyList<string> AuthLogs, int SshFailures, TimeSpan SshWindow, bool SshNewSources,
        bool FileScans, TimeSpan ScanEvery, bool Network, bool ListeningPorts,
        bool LoopbackListeners, bool KernelModules, bool RebootRequired, string Root,
        int MaxEntriesPerCycle)
    {
        /// <summary>0 turns the probing off.</summary>
        public int SshProbes { get; init; } = 10;

        /// <summary>
        /// Every property name FromJson accepts. A key absent here makes the whole section fail, so
        /// a new setting must be added both here and in FromJson.
        /// </summary>
        private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
        {
            "_comment", "logs", "journalctl", "auth_logs", "ssh_failures",
            "ssh_window_minutes", "ssh_new_sources", "file_scans", "scan_every_seconds",
            "network", "listening_ports", "loopback_listeners", "kernel_modules",
            "reboot_required", "root", "max_entries_per_cycle", "watch_changes",
            "ssh_probes", "dns_lookups"
        };

        /// <summary>Ubuntu's auth.log and Red Hat's secure.</summary>
        public static readonly IReadOnlyList<string> DefaultAuthLogs = new[] { "/var/log/auth.log", "/var/log/secure" };

        public bool DnsLookups { get; init; } = true;

        /// <summary>
        /// This must stay below DefaultAuthLogs, because static initializers run in textual order
        /// and Default would otherwise capture a null list.
        /// </summary>
        public static LinuxSourceSettings Default { get; } = new(LinuxLogMode.Auto, null, DefaultAuthLogs, 10,
            TimeSpan.FromMinutes(5), true, true, TimeSpan.FromSeconds(60), true, true, false, true, true, "/", 5000);

        public bool WatchChanges { get; init; } = true;

        /// <summary>
        /// Values are checked in a fixed order and the first bad one throws ArgumentException, so
        /// one call reports at most one error.
        /// </summary>
        public static LinuxSourceSettings FromJson(JsonElement value)
        {
            // An array, string or null section is rejected before any key is looked at.
            if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("linux must be an object");
            // Unknown keys throw before any value is read, so a misspelled setting such as
            // "ssh_failure" fails loudly instead of silently using a default.
            foreach (var key in value.EnumerateObject())
                if (!Keys.Contains(key.Name)) throw new ArgumentException("linux." + key.Name + " is not a known setting");
            var defaults = Default;
            var logs = defaults.Logs;
            // Besides the four mode strings, true means Auto and false means Off. Numbers and null
            // throw.
            if (value.TryGetProperty("logs", out var mode))
                logs = mode.ValueKind switch
                {
                    JsonValueKind.True => LinuxLogMode.Auto,
                    JsonValueKind.False => LinuxLogMode.Off,
                    JsonValueKind.String => mode.GetString() switch
                    {
                        "auto" => LinuxLogMode.Auto,
                        "journal" => LinuxLogMode.Journal,
                        "files" => LinuxLogMode.Files,
                        "off" => LinuxLogMode.Off,
                        _ => throw new ArgumentException("linux.logs must be \"auto\", \"journal\", \"files\" or \"off\"")
                    },
                    _ => throw new ArgumentException("linux.logs must be \"auto\", \"journal\", \"files\" or \"off\"")
                };
            // Journalctl has no entry in Default and stays null unless the key is present.
            string? journalctl = null;
            if (value.TryGetProperty("journalctl", out var journalctlValue)) journalctl = AbsolutePath(journalctlValue, "linux.journalctl");
            var auth = defaults.AuthLogs;
            if (value.TryGetProperty("auth_logs", out var authLogsValue))
            {
                // An empty list is refused as well as one with more than 8 entries, so an explicit
                // auth_logs always names at least one file.
                if (authLogsValue.ValueKind != JsonValueKind.Array || authLogsValue.GetArrayLength() > 8 || authLogsValue.GetArrayLength() == 0)
                    throw new ArgumentException("linux.auth_logs must list 1 to 8 absolute paths");
                auth = authLogsValue.EnumerateArray().Select(item => AbsolutePath(item, "linux.auth_logs")).ToArray();
            }
            // Root must be absolute. HostPath relies on this when it joins Linux paths under it.
            var root = value.TryGetProperty("root", out var rootValue) ? AbsolutePath(rootValue, "linux.root") : defaults.Root;
            // Each Integer call carries its own range. For example, "ssh_window_minutes": 15 gives
            // a 15-minute window, while 0 or 61 throws.
            return new LinuxSourceSettings(logs, journalctl, auth,
                Integer(value, "ssh_failures", 3, 10000, defaults.SshFailures),
                TimeSpan.FromMinutes(Integer(value, "ssh_window_minutes", 1, 60, (int)defaults.SshWindow.TotalMinutes)),
                Boolean(value, "ssh_new_sources", defaults.SshNewSources),
                Boolean(value, "file_scans", defaults.FileScans),
                TimeSpan.FromSeconds(Integer(value, "scan_every_seconds", 30, 86400, (int)defaults.ScanEvery.TotalSeconds)),
                Boolean(value, "network", defaults.Network),
                Boolean(value, "listening_ports", defaults.ListeningPorts),
                Boolean(value, "loopback_listeners", defaults.LoopbackListeners),
                Boolean(value, "kernel_modules", defaults.KernelModules),
                Boolean(value, "reboot_required", defaults.RebootRequired),
                root,
                Integer(value, "max_entries_per_cycle", 100, 100000, defaults.MaxEntriesPerCycle))
            { WatchChanges = Boolean(value, "watch_changes", defaults.WatchChanges),
              SshProbes = value.TryGetProperty("ssh_probes", out var probesValue) && probesValue.ValueKind == JsonValueKind.Number && probesValue.TryGetInt32(out var probes) && probes == 0 ? 0 : Integer(value, "ssh_probes", 3, 10000, defaults.SshProbes),
              DnsLookups = Boolean(value, "dns_lookups", defaults.DnsLookups) };
        }

        /// <summary>The path a Linux-side path really has inside <see cref="Root"/>.</summary>
        public string HostPath(string linuxPath)
        {
            // Root "/" returns the path unchanged. Otherwise the leading slashes are trimmed so
            // Path.Combine does not treat the second part as rooted and drop Root; Root
            // "/mnt/host" with "/var/log/secure" gives "/mnt/host/var/log/secure".
            ArgumentNullException.ThrowIfNull(linuxPath);
            return Root == "/" ? linuxPath : Path.Combine(Root, linuxPath.TrimStart('/'));
        }

        static string AbsolutePath(JsonElement value, string name)
        {
            // A non-string value becomes an empty string, which fails the length test below, so
            // every wrong type yields the same absolute-path error.
            var path = value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            // Accepts 1 to 4096 characters that start with '/' or are fully qualified, and rejects
            // any embedded NUL character.
            if (path.Length is <= 0 or > 4096 || (path[0] != '/' && !Path.IsPathFullyQualified(path)) || path.Contains('\0', StringComparison.Ordinal))
                throw new ArgumentException(name + " must be an absolute path");
            return path;
        }
        static int Integer(JsonElement root, string name, int minimum, int maximum, int fallback)
        {
            if (!root.TryGetProperty(name, out var value)) return fallback;
            // TryGetInt32 fails for fractions such as 2.5 and for numbers outside the int range,
            // so those report the same range error as out-of-bounds integers.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number < minimum || number > maximum)
                throw new ArgumentException($"linux.{name} must be an integer between {minimum} and {maximum}");
            return number;
        }
        /// <summary>
        /// Only JSON true and false are accepted. Strings such as "true" and the numbers 0 or 1
        /// throw.
        /// </summary>
        static bool Boolean(JsonElement root, string name, bool fallback)
        {
            if (!root.TryGetProperty(name, out var value)) return fallback;
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new ArgumentException("linux." + name + " must be true or false")
            };
        }
    }

    /// <summary>Small JSON files a Linux read keeps between cycles.</summary>
    public static class LinuxState
    {
        /// <summary>Serializer settings with snake_case property names.</summary>
        public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        /// <summary>The file at <paramref name="path"/> as a map, empty when it is missing or unreadable.</summary>
        public static Dictionary<string, string> ReadMap(string? path)
        {
            // The ordinal comparer makes keys case-sensitive, matching the comparer WriteMap sorts
            // with.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (path is null) return result;
            try
            {
                // A missing file, unreadable file or malformed JSON is caught below and gives an
                // empty map rather than an error.
                using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                // Only string-valued properties are kept. Numbers, objects and nulls in the file
                // are skipped without error.
                if (document.RootElement.ValueKind != JsonValueKind.Object) return result;
                foreach (var property in document.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String)
                        result[property.Name] = property.Value.GetString()!;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>Stores <paramref name="map"/>, sorted by key.</summary>
        public static void WriteMap(string? path, IReadOnlyDictionary<string, string> map)
        {
            // Copying into a SortedDictionary writes the keys in ordinal order, so the same map
            // always serializes to the same bytes. Unlike Write, this uses default serializer
            // options.
            if (path is not null) WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(new Dictionary<string, string>(map, StringComparer.Ordinal), StringComparer.Ordinal)));
        }

        /// <summary>Stores one value as JSON at <paramref name="path"/>.</summary>
        public static void Write<T>(string? path, T value)
        {
            // A null path skips the write. Serializer and IO exceptions are not caught here and
            // reach the caller.
            if (path is not null) WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        }

        /// <summary>The decoded value at <paramref name="path"/>, or <see langword="null"/> when it is missing or unreadable.</summary>
        public static T? Read<T>(string? path) where T : class
        {
            if (path is null) return null;
            // NotSupportedException is caught too, so a type the serializer cannot build also
            // gives null instead of throwing.
            try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json); }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or NotSupportedException) { return null; }
        }

        /// <summary>
        /// Writes to a sibling ".tmp" file and then moves it over the target with overwrite, so a
        /// later reader finds either the previous content or the complete new content. The parent
        /// directory is created first, so the first write into a fresh state directory succeeds.
        /// </summary>
        static void WriteBytes(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, true);
        }
    }
}

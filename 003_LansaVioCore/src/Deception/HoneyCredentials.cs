using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LansaVio.Core.Deception;

/// <summary>
/// The fake saved credential (see <see cref="DecoySettings.CredentialPort"/>). On Windows it is a
/// credential target for the machine's address. On Linux it is an SSH client-config entry for the
/// alias <c>nas-backup-01</c> that points at the trap's address and port.
/// </summary>
public static class HoneyCredentials {
    /// <summary>The ssh client config the entry is written to by default.</summary>
    public const string LinuxConfig = "/root/.ssh/config";

    /// <summary>The first non-loopback IPv4 address of an interface that is up, as text, <c>null</c> if there is none.</summary>
    public static string? PrimaryAddress() {
        // Only NetworkInformationException is caught; other failures reach the caller.
        try {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(item => item.GetIPProperties().UnicastAddresses)
                .Select(item => item.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address))?.ToString();
        } catch (NetworkInformationException) {
            return null;
        }
    }

    /// <summary>The Windows credential target of the address.</summary>
    public static string WindowsTarget(string address) => "TERMSRV/" + address;

    /// <summary>One ssh client block for the alias.</summary>
    public static string Block(string address, int port) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Host {DecoySettings.HoneyCredentialAlias}\n    HostName {address}\n    Port {port}\n    User {DecoySettings.HoneyCredentialUser}\n");

    /// <summary>
    /// The config text with the alias's block replaced by <paramref name="block"/> (or removed when it
    /// is <c>null</c>): other hosts' blocks are kept as they are, trailing empty lines are dropped and
    /// the new block is appended at the end.
    /// </summary>
    public static string Merge(string existing, string? block) {
        ArgumentNullException.ThrowIfNull(existing);
        var lines = existing.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        var kept = new List<string>();
        bool ours = false;
        foreach (string line in lines) {
            string trimmed = line.Trim();
            // A Match line also ends the alias's block, so a following Match section is kept.
            if (trimmed.StartsWith("Host ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Match ", StringComparison.OrdinalIgnoreCase))
                ours = trimmed.Equals($"Host {DecoySettings.HoneyCredentialAlias}", StringComparison.OrdinalIgnoreCase);
            if (!ours)
                kept.Add(line);
        }
        // Dropping trailing blanks before appending keeps repeated runs from growing the file with
        // empty lines.
        while (kept.Count > 0 && kept[^1].Length == 0)
            kept.RemoveAt(kept.Count - 1);
        string result = string.Join("\n", kept);
        if (block is not null)
            result = (result.Length > 0 ? result + "\n\n" : "") + block.TrimEnd('\n');
        // Empty text stays empty so a config holding only the alias's block is reduced to an empty
        // file, not a lone newline.
        return result.Length > 0 ? result + "\n" : "";
    }

    /// <summary>
    /// Rewrites the ssh client entry for the trap (or removes the alias's entry when <paramref name="port"/>
    /// or <paramref name="address"/> is null). A missing config folder is created (owner only), the file
    /// is written through a temporary file and left readable by its owner only, and nothing is written
    /// when the content would not change. Returns a sentence for the caller's log.
    /// </summary>
    public static string ApplyLinux(int? port, string? address, string path = LinuxConfig) {
        string existing = File.Exists(path) ? File.ReadAllText(path) : "";
        // Either value missing removes the alias's block rather than writing a partial entry.
        string? block = port is int p && address is not null? Block(address, p) : null;
        string merged = Merge(existing, block);
        // The comparison is against the text with CRLF turned to LF, matching what Merge returns,
        // so a CRLF file with nothing else to change is not rewritten.
        if (string.Equals(merged, existing.Replace("\r\n", "\n", StringComparison.Ordinal), StringComparison.Ordinal))
            return block is not null ? "fake saved SSH login in place" : "no fake saved login";
        string? directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory)) {
            // Mode 700 is set only on a folder made here; an existing folder's mode is left as it
            // is.
            Directory.CreateDirectory(directory!);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(directory!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        string temporaryPath = path + ".lansavio-tmp";
        // The mode is narrowed after the temporary file is written and before the move, so the
        // file at the config path is only ever owner-readable.
        File.WriteAllText(temporaryPath, merged);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporaryPath, path, overwrite: true);
        return block is not null? "fake saved SSH login written to " + path : "fake saved SSH login removed";
    }
}

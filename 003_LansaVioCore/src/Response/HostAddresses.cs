using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// The remote-session addresses the admin tool may read: the addresses of the
/// sign-in sessions on this host, from <c>/run/utmp</c>. The read sits behind the firewall helper's
/// <c>sessions</c> op and nothing here runs in the admin tool directly.
/// </summary>
public static class HostAddresses
{
    /// <summary>The size of one <c>struct utmp</c> record on the targets (x86-64, aarch64).</summary>
    public const int UtmpRecordSize = 384;

    /// <summary>A logged-in-<b>user</b> record (<c>USER_PROCESS</c>).</summary>
    private const short UserProcess = 7;

    /// <summary><c>struct utmp</c> on the targets: <c>short ut_type</c> at 0, the 256-byte
    /// <c>char ut_host[]</c> at 76 and the 16-byte <c>ut_addr_v6</c> at 348.</summary>
    private const int HostOffset = 76;
    private const int HostLength = 256;
    private const int AddressOffset = 348;
    private const int MaximumRecords = 4096;
    /// <summary>Both places across glibc generations. Old distributions have both paths as real
    /// files, modern ones have <c>/var/run</c> as a symlink to <c>/run</c>.</summary>
    private static readonly string[] UtmpPaths = ["/run/utmp", "/var/run/utmp"];

    /// <summary>
    /// The unmapped, canonical form of every sign-in session's remote address. A session that is
    /// not a remote sign-in, or whose address is unusable, just contributes nothing. A file that
    /// cannot be read means "no data", not a crash.
    /// </summary>
    public static IReadOnlyCollection<string> AdminSessions()
    {
        // Returning empty here leaves no session addresses, so nothing can be matched.
        if (!OperatingSystem.IsLinux())
        {
            // Only Linux keeps utmp here.
            return Array.Empty<string>();
        }
        // The first path that opens and reads is the only one used; the second is tried only after
        // an IOException or UnauthorizedAccessException.
        foreach (var path in UtmpPaths)
        {
            try
            {
                // FileShare ReadWrite and Delete let the system keep writing or replacing utmp
                // while it is being read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The read is capped at 4096 records × 384 bytes = 1,572,864 bytes. A trailing
                // partial record is read but then skipped by FromUtmp.
                var content = new byte[Math.Min(stream.Length, MaximumRecords * (long)UtmpRecordSize)];
                // ReadExactly throws EndOfStreamException if the file shrinks between Length and
                // the read; that is not an IOException the filter below catches.
                stream.ReadExactly(content);
                return FromUtmp(content);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return [];
    }

    /// <summary>The pure reading, so the byte format is tested with no <c>/run/utmp</c>.</summary>
    public static IReadOnlyCollection<string> FromUtmp(ReadOnlySpan<byte> content)
    {
        var addresses = new SortedSet<string>(StringComparer.Ordinal);
        // The loop stops at the last whole record and at MaximumRecords, so a short or oversized
        // span never reads past its end.
        for (var offset = 0; offset + UtmpRecordSize <= content.Length && offset / UtmpRecordSize < MaximumRecords; offset += UtmpRecordSize)
        {
            var record = content.Slice(offset, UtmpRecordSize);
            // ut_type is read as little-endian, which matches both target architectures.
            if (BinaryPrimitives.ReadInt16LittleEndian(record) != UserProcess)
            {
                continue;
            }
            // The binary address wins; the host text is tried only when all 16 bytes are zero.
            var address = FromUtmpAddress(record.Slice(AddressOffset, 16)) ?? FromUtmpHost(record.Slice(HostOffset, HostLength));
            if (address is not null)
            {
                // The SortedSet removes duplicates, so several sessions from one address give a
                // single entry.
                addresses.Add(address.ToString());
            }
        }
        return addresses;
    }

    /// <summary>
    /// Every address this host answers on, in the same unmapped canonical form the hosts are kept
    /// in. Blocking one of these would lock its use out of everywhere, so a
    /// block of a local address is refused rather than applied.
    /// </summary>
    public static IReadOnlyCollection<string> Local()
    {
        try
        {
            // Mapped IPv6 addresses are unmapped, and the bytes are rebuilt so the scope id is
            // dropped. That keeps the text equal to the literal compared in FirewallHelperPolicy.
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(item => item.GetIPProperties().UnicastAddresses).Select(item => new IPAddress(ResponseAddress.Unmap(item.Address).GetAddressBytes()).ToString()).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// The 16-byte <c>ut_addr_v6</c>: all zero is no address, zero past the first four bytes is
    /// IPv4 in those four, and anything else is IPv6.
    /// </summary>
    private static IPAddress? FromUtmpAddress(ReadOnlySpan<byte> raw)
    {
        // An all-zero field gives null, so the caller falls back to the host text.
        if (!raw.ContainsAnyExcept((byte)0))
        {
            return null;
        }
        // For example 0A 00 00 01 followed by twelve zero bytes reads as IPv4 10.0.0.1. An IPv6
        // address whose last twelve bytes are zero would be read the same way.
        return raw.Slice(4).ContainsAnyExcept((byte)0)
            ? new IPAddress(raw)
            : new IPAddress(raw[..4]);
    }

    /// <summary>
    /// The host field up to its first NUL (or whole, with none), when it is a strict IP literal. A
    /// hostname gives nothing.
    /// </summary>
    private static IPAddress? FromUtmpHost(ReadOnlySpan<byte> raw)
    {
        var end = raw.IndexOf((byte)0);
        // The whole field is used when there is no NUL, and surrounding space is trimmed before
        // the strict parse.
        var text = Encoding.ASCII.GetString(end < 0 ? raw : raw[..end]).Trim();
        return ResponseAddress.TryParseStrict(text, out var address)
            ? address
            : null;
    }
}

using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LansaVio.Core.Support;

/// <summary>
/// The virtual service SID Windows assigns to <c>NT SERVICE\LansaVio</c>,
/// deterministic from the service name alone.
/// AUTHORITY: the documented service-SID rule -
/// SHA-1 over the service name folded to UPPERCASE, encoded UTF-16LE, the
/// first 160-bit digest read as five little-endian 32-bit integers appended
/// below <c>S-1-5-80</c>.
/// </summary>
public static class WindowsServiceSid
{
    /// <summary>The SID for the named service account, e.g.
    /// <c>NT SERVICE\LansaVio</c>.</summary>
    public static string For(string serviceName)
    {
        ArgumentException.ThrowIfNullOrEmpty(serviceName);
        // The name is folded with the invariant culture so the digest stays the same whatever the
        // machine's culture, for example under Turkish casing rules.
        var digest = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));

        var sid = new StringBuilder("S-1-5-80");
        // A SHA-1 digest is 20 bytes, so this appends exactly five subauthorities.
        for (var offset = 0; offset < digest.Length; offset += 4)
        {
            // Each group of four bytes is read as an unsigned value, so a subauthority can go
            // above 2147483647 without turning negative.
            sid.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(digest.AsSpan(offset, 4))
                .ToString(CultureInfo.InvariantCulture));
        }

        return sid.ToString();
    }
}

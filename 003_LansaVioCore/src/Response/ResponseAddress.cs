using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace LansaVio.Core.Response;

/// <summary>
/// A contiguous run of addresses: an address and the length of its prefix.
/// </summary>
/// <remarks>
/// Kept in bit-level terms — a 128-bit unsigned integer per family — so that "does this
/// network contain that address" is one masked comparison and never a lexical one.
/// </remarks>
public readonly record struct IpNetwork
{
    /// <summary>
    /// The host bits are always zero: the constructor masks them, so equal networks compare equal
    /// as record structs.
    /// </summary>
    private readonly UInt128 bits;

    /// <summary>The family both address and prefix belong to.</summary>
    public AddressFamily Family { get; }

    /// <summary>The length of the prefix in bits, within the limit of the family.</summary>
    public int Prefix { get; }

    private IpNetwork(AddressFamily family, UInt128 bits, int prefix)
    {
        Family = family;
        this.bits = bits & Mask(family, prefix);
        Prefix = prefix;
    }

    /// <summary>A network comprising only <paramref name="address"/>.</summary>
    /// <param name="address">The address.</param>
    public static IpNetwork Single(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var canonical = ResponseAddress.Unmap(address);
        return new IpNetwork(
            canonical.AddressFamily,
            Bits(canonical),
            canonical.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
    }

    /// <summary>
    /// Parses a single address or a <c>/prefix</c> network. An invalid address or a
    /// prefix longer than the family admits give <see langword="false"/>.
    /// </summary>
    public static bool TryParse(string? text, out IpNetwork network)
    {
        // Every failure path leaves the out value as default, a zero-prefix network of family
        // Unspecified (0).
        network = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim();
        var slash = trimmed.IndexOf('/', StringComparison.Ordinal);
        if (!ResponseAddress.TryParseStrict(slash < 0 ? trimmed : trimmed[..slash], out var address))
            return false;
        // The width comes from the parsed address, so a v4-mapped v6 text, already unmapped by
        // TryParseStrict, takes 32 and not 128.
        var width = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = width;
        if (slash >= 0)
        {
            // Decimal digits, one to three.
            var part = trimmed[(slash + 1)..];
            // The digit check comes before int.TryParse because NumberStyles.None alone would
            // still allow forms the length test does not bound; "/0" is accepted and covers the
            // whole family.
            if (part.Length is > 3 or 0 || !part.All(char.IsAsciiDigit)
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out prefix)
                || prefix > width)
                return false;
        }
        network = new IpNetwork(address.AddressFamily, Bits(address), prefix);
        return true;
    }

    /// <summary>Parses an address or a network or throws.</summary>
    public static IpNetwork Parse(string text) =>
        TryParse(text, out var network) ? network : throw new FormatException($"not an address or network: {text}");

    /// <summary>Whether this network covers <paramref name="address"/>.</summary>
    public bool Contains(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var other = ResponseAddress.Unmap(address);
        // A family mismatch is never contained, so a v4 network never covers a v6 address except
        // through the unmapping above.
        return other.AddressFamily == Family && (Bits(other) & Mask(Family, Prefix)) == bits;
    }

    /// <summary>The written form, with the canonical notation of its family.</summary>
    public override string ToString()
    {
        var bytes = new byte[Family == AddressFamily.InterNetwork ? 4 : 16];
        if (Family == AddressFamily.InterNetwork)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)bits);
        else
            System.Buffers.Binary.BinaryPrimitives.WriteUInt128BigEndian(bytes, bits);
        return $"{new IPAddress(bytes)}/{Prefix.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// IPv4 fills only the low 32 bits of the UInt128; Mask keeps to the same layout.
    /// </summary>
    private static UInt128 Bits(IPAddress address) => address.AddressFamily == AddressFamily.InterNetwork
        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())
        : System.Buffers.Binary.BinaryPrimitives.ReadUInt128BigEndian(address.GetAddressBytes());

    private static UInt128 Mask(AddressFamily family, int prefix)
    {
        var width = family == AddressFamily.InterNetwork ? 32 : 128;
        // A zero prefix matches everything in the family, and it also avoids shifting by the full
        // width.
        if (prefix <= 0)
            return 0;
        var full = family == AddressFamily.InterNetwork ? uint.MaxValue : UInt128.MaxValue;
        // The ternary widens both arms to UInt128, so for v4 the shift can spill above bit 31 and
        // the "& full" trims it back. For example, prefix 24 gives 0xFFFFFF00.
        return full << (width - prefix) & full;
    }
}

/// <summary>
/// A network that must never be blocked.
/// </summary>
/// <param name="Network">The protected addresses.</param>
/// <param name="Label">What they are, for the audit and the error message.</param>
public sealed record ProtectedNetwork(IpNetwork Network, string Label);

/// <summary>
/// The canonical notation and the protected ranges of the response address space.
/// </summary>
public static class ResponseAddress
{
    /// <summary>
    /// The unconditionally protected networks: the loopbacks and the link-local ranges
    /// of v4 and v6.
    /// </summary>
    public static IReadOnlyList<ProtectedNetwork> AlwaysProtected { get; } =
    [
        new(IpNetwork.Parse("127.0.0.0/8"), "loopback"),
        new(IpNetwork.Parse("::1/128"), "loopback"),
        new(IpNetwork.Parse("169.254.0.0/16"), "link-local"),
        new(IpNetwork.Parse("fe80::/10"), "link-local"),
    ];

    /// <summary>
    /// The private ranges. The carrier-grade NAT is here, RFC 6598 — a class of its
    /// own for the width of a /10, but the same concept.
    /// </summary>
    public static IReadOnlyList<ProtectedNetwork> PrivateRanges { get; } =
    [
        new(IpNetwork.Parse("10.0.0.0/8"), "private (RFC 1918)"),
        new(IpNetwork.Parse("172.16.0.0/12"), "private (RFC 1918)"),
        new(IpNetwork.Parse("192.168.0.0/16"), "private (RFC 1918)"),
        new(IpNetwork.Parse("100.64.0.0/10"), "carrier-grade NAT (RFC 6598)"),
        new(IpNetwork.Parse("fc00::/7"), "unique local (IPv6)"),
    ];

    /// <summary>
    /// The canonical address of <paramref name="text"/> or <see langword="null"/>
    /// when it is not a single address — with a precise reason.
    /// </summary>
    /// <param name="text">An address, optionally followed by a full-width prefix.</param>
    /// <param name="error">A stable identifier of the refusal: <c>invalid</c> or <c>too_wide</c>.</param>
    public static IPAddress? Canonical(string? text, out string error)
    {
        // Preset so that every early return reports "invalid"; only the wrong-prefix branch
        // changes it.
        error = "invalid";
        // Overlong input is refused outright.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
            return null;
        var trimmed = text.Trim();
        var slash = trimmed.IndexOf('/', StringComparison.Ordinal);
        if (!TryParseStrict(slash < 0 ? trimmed : trimmed[..slash], out var address))
            return null;
        if (slash >= 0)
        {
            // A single address only: /32 or /128. A wider network is refused by design.
            var width = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            var part = trimmed[(slash + 1)..];
            if (part.Length is > 3 or 0 || !part.All(char.IsAsciiDigit)
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
                || prefix > width)
                return null;
            // A shorter prefix on a valid address is reported apart as too_wide, so callers can
            // say why it was refused.
            if (prefix != width)
            {
                error = "too_wide";
                return null;
            }
        }
        // An empty error marks success; callers test the returned address, not this string.
        error = string.Empty;
        return address;
    }

    /// <summary>
    /// The canonical written form of a verified address.
    /// </summary>
    public static string CanonicalText(string? text) =>
        Canonical(text, out var reason) is { } canonical
            ? canonical.ToString()
            : throw new ArgumentException(
                reason == "too_wide"
                    ? "only single addresses are blocked (a /32 or /128)"
                    : "not an IPv4 or IPv6 address",
                nameof(text));

    /// <summary>Whether <paramref name="address"/> is a unicast one.</summary>
    /// <remarks>
    /// The unspecified, multicast and reserved ranges of both families are refused.
    /// </remarks>
    public static bool IsUnicast(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Loopback and link-local pass this test; they are guarded by AlwaysProtected instead.
        return !NotUnicast.Any(network => network.Contains(address));
    }

    // Refuses IPv6 zone indices and non-hex notations: addresses
    // built from untrusted sensor input are canonical.
    internal static bool TryParseStrict(string text, out IPAddress address)
    {
        // IPAddress.None is only a placeholder here; it must not be read when the method returns
        // false.
        address = IPAddress.None;
        // 45 characters is the longest IPv6 text form, with an embedded IPv4 tail.
        if (text.Length is > 45 or 0
            || text.Contains('%', StringComparison.Ordinal))
            return false;
        if (text.Contains(':', StringComparison.Ordinal))
        {
            // The character whitelist, applied before IPAddress.TryParse, refuses anything beyond
            // hex digits, dots and colons, such as brackets or a prefix.
            if (!text.All(static character => char.IsAsciiHexDigit(character) || character is '.' or ':')
                || !IPAddress.TryParse(text, out var v6)
                || v6.AddressFamily != AddressFamily.InterNetworkV6)
                return false;
            address = Unmap(v6);
            return true;
        }
        // The exotic notations of inet_addr(3) are refused: exactly four decimal parts.
        var parts = text.Split('.');
        // Each part must be one to three digits and at most 255, so "1.2.3" or "0x7f.0.0.1" fail.
        // Leading zeros like "010" are read as decimal 10, never as octal.
        if (parts.Length != 4 || parts.Any(static part => part.Length is > 3 or 0
            || !part.All(char.IsAsciiDigit) || int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture) > 255))
            return false;
        address = new IPAddress(parts.Select(static part =>
            byte.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray());
        return true;
    }

    /// <summary>
    /// Every containment check and rendering goes through this, so the v4 and v6-mapped spellings
    /// of one host are treated as the same address.
    /// </summary>
    internal static IPAddress Unmap(IPAddress address) => address.IsIPv4MappedToIPv6
        ? address.MapToIPv4()
        : address;

    private static readonly IpNetwork[] NotUnicast =
    [
        IpNetwork.Parse("0.0.0.0/8"),
        IpNetwork.Parse("224.0.0.0/4"),
        IpNetwork.Parse("240.0.0.0/4"),
        IpNetwork.Parse("::/128"),
        IpNetwork.Parse("ff00::/8"),
    ];
}

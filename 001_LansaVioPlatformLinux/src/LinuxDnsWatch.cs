using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace LansaVio.Platform.Linux;

/// <summary>
/// The host names this machine looks up, as the answers to them arrive. A raw UDP socket is handed a copy of
/// every UDP datagram the machine receives, so each answer from a name server (source port 53) shows the name that
/// was asked, whichever process asked it and whichever resolver it went through; <see cref="LinuxSources" />
/// drains the names each cycle and gives them to the DNS rules. Needs root (CAP_NET_RAW) and the machine's own
/// network, which is why it runs only on the live host.
/// </summary>
public sealed class LinuxDnsWatch : IDisposable
{
    /// <summary>The most names held between two cycles; past it, names are counted as dropped.</summary>
    private const int MaxQueued = 16_384;

    private readonly ConcurrentQueue<string> names = new();
    private readonly List<Socket> sockets = [];
    private long queries;
    private long dropped;

    /// <summary>What the watch is doing: <c>not started</c>, the sockets it reads, or why it is unavailable.</summary>
    public string State { get; private set; } = "not started";

    /// <summary>Names seen since the start.</summary>
    public long Queries => Interlocked.Read(ref queries);

    /// <summary>Names lost because the queue was full.</summary>
    public long Dropped => Interlocked.Read(ref dropped);

    /// <summary>Opens the IPv4 and IPv6 raw sockets and starts reading them; a family that cannot be opened is left out.</summary>
    public void Start()
    {
        if (sockets.Count > 0)
            return;
        var failures = new List<string>();
        foreach (var family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            try
            {
                var socket = new Socket(family, SocketType.Raw, ProtocolType.Udp);
                sockets.Add(socket);
                var reader = new Thread(() => ReadLoop(socket, family == AddressFamily.InterNetwork))
                {
                    IsBackground = true,
                    Name = "lansavio-dns-watch",
                };
                reader.Start();
            }
            catch (Exception error) when (error is SocketException or PlatformNotSupportedException or NotSupportedException)
            {
                failures.Add((family == AddressFamily.InterNetwork ? "ipv4: " : "ipv6: ") + error.Message);
            }
        }
        State = sockets.Count == 0
            ? "unavailable: " + string.Join("; ", failures)
            : "raw socket (" + string.Join(", ", sockets.Select(socket => socket.AddressFamily == AddressFamily.InterNetwork ? "ipv4" : "ipv6")) + ")";
    }

    /// <summary>Closes the sockets, which ends their readers.</summary>
    public void Dispose() => sockets.ForEach(socket => socket.Dispose());

    /// <summary>The names seen since the last drain, oldest first, at most <paramref name="max" />.</summary>
    public IReadOnlyList<string> Drain(int max)
    {
        var drained = new List<string>();
        while (drained.Count < max && names.TryDequeue(out var name))
            drained.Add(name);
        return drained;
    }

    private void ReadLoop(Socket socket, bool ipv4)
    {
        var buffer = new byte[65536];
        while (true)
        {
            int received;
            try { received = socket.Receive(buffer); }
            catch (SocketException error)
            {
                State = "stopped: " + error.Message;
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (QuestionOfAnswer(buffer.AsSpan(0, received), ipv4) is not { } name)
                continue;
            Interlocked.Increment(ref queries);
            if (names.Count >= MaxQueued)
                Interlocked.Increment(ref dropped);
            else
                names.Enqueue(name);
        }
    }

    /// <summary>
    /// The name asked in a DNS answer, or null when the datagram is not one. An IPv4 raw socket hands over the IP
    /// header too; an IPv6 one starts at the UDP header.
    /// </summary>
    private static string? QuestionOfAnswer(ReadOnlySpan<byte> packet, bool ipv4)
    {
        if (ipv4)
        {
            if (packet.Length < 20 || packet[0] >> 4 != 4)
                return null;
            packet = packet[((packet[0] & 0x0f) * 4)..];
        }
        // The UDP header: source port, destination port, length, checksum.
        if (packet.Length < 8 + 12 || (packet[0] << 8 | packet[1]) != 53)
            return null;
        var message = packet[8..];
        // An answer (QR set) to a standard query (opcode 0), asking at least one question.
        if ((message[2] & 0x80) == 0 || (message[2] & 0x78) != 0 || (message[4] << 8 | message[5]) == 0)
            return null;
        var name = new StringBuilder();
        var at = 12;
        while (true)
        {
            if (at >= message.Length)
                return null;
            int length = message[at++];
            if (length == 0)
                break;
            // A question's name is written out in full; a compression pointer or a label past the end is not one.
            if (length > 63 || at + length > message.Length || name.Length + length > 255)
                return null;
            if (name.Length > 0)
                name.Append('.');
            foreach (var value in message.Slice(at, length))
            {
                // Bytes that cannot stand in a name as they are are written as \DDD, as DNS's own text form does.
                if (value is > 0x20 and < 0x7f and not (byte)'.' and not (byte)'\\')
                    name.Append((char)value);
                else
                    name.Append('\\').Append(value.ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
            }
            at += length;
        }
        return name.Length == 0 ? null : name.ToString();
    }
}

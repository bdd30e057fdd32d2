using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Response;

/// <summary>
/// One request to the firewall helper: the line the agent writes on the helper's pipe, and the
/// only thing the helper reads off it. An operation and the few values it takes — an address (or
/// a comma-separated address list for a quarantine), a direction, a process id, a session id —
/// each as text; <see cref="FirewallHelperReply"/> is the answer.
/// </summary>
public sealed class FirewallHelperRequest
{
    // The helper reads at most 512 bytes; no value that fits in that is longer than this.
    private const int MaxValueLength = 512;

    public FirewallHelperRequest(string op, string? address = null, string? direction = null, string? pid = null, string? sessionId = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(op);
        Op = op;
        Address = address;
        Direction = direction;
        Pid = pid;
        Session = sessionId;
    }

    /// <summary>What is asked: block, unblock, cleanup, ping, quarantine, release, suspend, …</summary>
    public string Op { get; }

    public string? Address { get; }

    public string? Direction { get; }

    /// <summary>A process id, in decimal.</summary>
    public string? Pid { get; }

    /// <summary>A session id, in decimal.</summary>
    public string? Session { get; }

    /// <summary>The wire form: one canonical JSON object with a trailing newline; a value that is
    /// not there is left out.</summary>
    public byte[] ToLine()
    {
        // Ordinal sorted keys give one fixed order, so equal requests are byte-identical.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["op"] = Op };
        if (Address is not null) fields["address"] = Address;
        if (Direction is not null) fields["direction"] = Direction;
        if (Pid is not null) fields["pid"] = Pid;
        if (Session is not null) fields["session"] = Session;
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields) + "\n");
    }

    /// <summary>
    /// Reads one request line, its newline optional. Anything but one flat JSON object of text
    /// values under the known keys, with an op, is a <see cref="FormatException"/>.
    /// </summary>
    public static FirewallHelperRequest Parse(ReadOnlySpan<byte> line)
    {
        if (line.Length > 0 && line[^1] == (byte)'\n') line = line[..^1];
        if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
        if (line.Length == 0)
            throw new FormatException("the request is empty");
        try
        {
            // A depth of one admits one object of plain values and nothing nested.
            using var document = JsonDocument.Parse(line.ToArray(), new JsonDocumentOptions { MaxDepth = 1 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("the request must be a JSON object");
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name is not ("op" or "address" or "direction" or "pid" or "session"))
                    throw new FormatException("unknown key in the request");
                // JsonDocument keeps both copies of a repeated key, so a repeat is refused rather
                // than letting one copy win.
                if (values.ContainsKey(property.Name))
                    throw new FormatException("a key is repeated");
                if (property.Value.ValueKind != JsonValueKind.String)
                    throw new FormatException(property.Name + " must be text");
                var text = property.Value.GetString()!;
                if (text.Length > MaxValueLength || text.Any(char.IsControl))
                    throw new FormatException(property.Name + " is too long or has control characters");
                values[property.Name] = text;
            }
            if (!values.TryGetValue("op", out var op) || op.Length == 0)
                throw new FormatException("the request names no op");
            return new FirewallHelperRequest(op, values.GetValueOrDefault("address"), values.GetValueOrDefault("direction"),
                values.GetValueOrDefault("pid"), values.GetValueOrDefault("session"));
        }
        catch (JsonException)
        {
            throw new FormatException("the request is not JSON");
        }
    }
}

using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Response;

/// <summary>
/// One reply from the firewall helper, with a <b>closed</b> vocabulary. The
/// deliberate narrowness is the point of this type: it is the only thing the agent ever reads off
/// the helper's socket, and a refusal — or anything we did not expect — is the same
/// <c>(Ok=false, Detail=reason)</c> to the agent, so a compromised agent can lose the whole feature
/// but cannot learn <i>which</i> check refused it or what the helper's standing was.
/// </summary>
public sealed record FirewallHelperReply(bool Ok, string Detail)
{
    /// <summary>The largest reply the agent will read. A helper that answers more is itself the
    /// thing being refused. Detail is cut well before this.</summary>
    public const int MaxBytes = 4096;

    /// <summary>The wire form: one canonical JSON object with a trailing newline.</summary>
    public byte[] ToLine()
    {
        // Detail is cut to 3000 chars, then cut further until the whole line stays under
        // MaxBytes, since JSON escaping can grow one char to six bytes.
        var detail = Cut(Detail, 3000);
        // Ordinal sorted keys make the object come out in one fixed order, "detail" before "ok",
        // so equal replies are byte-identical.
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ok"] = Ok,
            ["detail"] = detail,
        };
        // The newline frames the reply, so the reader can stop at the first line.
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields) + "\n");
        while (line.Length > MaxBytes && detail.Length > 0)
        {
            detail = Cut(detail, Math.Max(0, (int)((long)detail.Length * MaxBytes / line.Length) - 1));
            fields["detail"] = detail;
            line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields) + "\n");
        }
        return line;
    }

    private static string Cut(string s, int n)
    {
        if (s.Length <= n) return s;
        if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
        return s[..n];
    }

    /// <summary>
    /// Reads one reply line, its newline optional: exactly <c>ok</c> (true or false) and
    /// <c>detail</c> (text), nothing else and nothing nested, at most <see cref="MaxBytes"/>.
    /// Anything else is a <see cref="FormatException"/>.
    /// </summary>
    public static FirewallHelperReply Parse(ReadOnlySpan<byte> line)
    {
        if (line.Length > 0 && line[^1] == (byte)'\n') line = line[..^1];
        if (line.Length == 0 || line.Length > MaxBytes)
            throw new FormatException("the firewall helper's reply is not one line of at most " + MaxBytes + " bytes");
        try
        {
            using var document = JsonDocument.Parse(line.ToArray(), new JsonDocumentOptions { MaxDepth = 1 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("the firewall helper's reply is not a JSON object");
            bool? ok = null;
            string? detail = null;
            foreach (var property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "ok" when ok is null && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                        ok = property.Value.GetBoolean();
                        break;
                    case "detail" when detail is null && property.Value.ValueKind == JsonValueKind.String:
                        detail = property.Value.GetString()!;
                        break;
                    default:
                        throw new FormatException("the firewall helper's reply holds an unexpected or repeated key");
                }
            }
            if (ok is null || detail is null)
                throw new FormatException("the firewall helper's reply lacks ok or detail");
            return new FirewallHelperReply(ok.Value, detail);
        }
        catch (JsonException)
        {
            throw new FormatException("the firewall helper's reply is not JSON");
        }
    }
}

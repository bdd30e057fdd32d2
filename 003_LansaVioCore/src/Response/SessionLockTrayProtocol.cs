/*
 * Requests and replies travel as single lines of UTF-8 JSON with keys in ordinal order, each
 * ending in a newline. The broker's Handle receives what the request Parse returns and sends back
 * what the reply ToLine writes. Request parsing is strict: a size cap, shallow nesting, no
 * repeated or unknown keys, text fields short and free of control characters, and each op with
 * exactly its own fields. Reply parsing is lenient and fills defaults, so a sensor still acts on
 * an odd reply.
 */
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Response;

/// <summary>One message a signed-in session's sensor sends the broker: one line of JSON, nothing
/// else. <c>pin</c> carries a PIN typed to cancel a banner; <c>credentials</c> carries a user name
/// and password typed to cancel it instead.</summary>
public sealed record SessionLockTrayRequest(
    string    Op,
    string?   Id              = null,
    long      IdleMilliseconds = -1,
    string?   Pin             = null,
    string?   User            = null,
    string?   Password        = null)
{
    public const string Poll        = "poll";
    /// <summary>
    /// The value "pin" is both an op name and the key that carries the PIN, so changing it changes
    /// both.
    /// </summary>
    public const string PinOp       = "pin";
    public const string Credentials = "credentials";
    /// <summary>The sensor reports that a lock it was asked for has gone through.</summary>
    public const string Locked      = "locked";
    public const string Shown       = "shown";
    /// <summary>The largest line handling accepts; nothing legitimate comes near it.</summary>
    public const int MaxBytes = 2048;

    /// <summary>
    /// Only fields that are set are written, matching what Parse demands per op; for example a poll
    /// with 1500 idle milliseconds becomes {"idle_ms":1500,"op":"poll"} followed by a newline.
    /// </summary>
    public byte[] ToLine()
    {
        // A sorted dictionary fixes the order of the keys, whatever order they are written in.
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["op"] = Op };
        if (Id != null)                  fields["id"]       = Id;
        if (IdleMilliseconds >= 0)       fields["idle_ms"]  = IdleMilliseconds;
        if (Pin != null)                 fields[PinOp]      = Pin;
        if (User != null)                fields["user"]     = User;
        if (Password != null)            fields["password"] = Password;
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields) + "\n");
    }

    /// <summary>Reads one message. Any shape that is not an asker's message says why.</summary>
    public static SessionLockTrayRequest Parse(ReadOnlySpan<byte> line)
    {
        // Only one trailing newline is stripped, and the 2048 limit counts bytes, not characters.
        if (line.Length > 0 && line[^1] == (byte)'\n') line = line[..^1];
        if (line.Length == 0 || line.Length > MaxBytes)
            throw new FormatException("a request is one line of JSON of at most " + MaxBytes + " bytes");
        try
        {
            // A nesting limit that exceeds 2 throws JsonException, which the catch below turns
            // into a FormatException; nested values within the limit are still refused by the type
            // checks.
            using var doc = JsonDocument.Parse(line.ToArray(), new JsonDocumentOptions { MaxDepth = 2 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("the request must be a JSON object");
            string? op = null, id = null, pin = null, user = null, password = null;
            long idle = -1;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // Repeated keys are refused here, so no field can arrive with two competing
                // values.
                if (!seen.Add(property.Name)) throw new FormatException("a key is repeated");
                switch (property.Name)
                {
                    case "op":     case "id": case PinOp: case "user": case "password":
                        if (property.Value.ValueKind != JsonValueKind.String)
                            throw new FormatException(property.Name + " must be text");
                        var text = property.Value.GetString()!;
                        // The 256 limit counts UTF-16 characters, and any control character, tab
                        // included, is refused.
                        if (text.Length > 256 || text.Any(char.IsControl))
                            throw new FormatException(property.Name + " is too long or has control characters");
                        if (property.Name == "op") op = text; else if (property.Name == "id") id = text;
                        else if (property.Name == PinOp) pin = text;
                        else if (property.Name == "user") user = text;
                        else password = text;
                        break;
                    case "idle_ms":
                        // Fractions such as 1.5, negatives and values beyond Int64 all fail here;
                        // -1 is kept internally to mean no report.
                        if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt64(out var n) || n < 0)
                            throw new FormatException("idle_ms must be a whole number of milliseconds");
                        idle = n;
                        break;
                    default: throw new FormatException("unknown key in the request");
                }
            }
            // idle_ms is accepted alongside any op but kept only for poll; every other op drops
            // it.
            return op switch
            {
                Poll        when id is null && pin is null && user is null && password is null
                    => new SessionLockTrayRequest(op, null, idle),
                PinOp       when id is not null && pin is not null && user is null && password is null
                    => new SessionLockTrayRequest(op, id, Pin: pin),
                Credentials when id is not null && user is not null && password is not null && pin is null
                    => new SessionLockTrayRequest(op, id, User: user, Password: password),
                Locked      when id is not null && pin is null && user is null && password is null
                    => new SessionLockTrayRequest(op, id),
                Shown       when id is not null && pin is null && user is null && password is null
                    => new SessionLockTrayRequest(op, id),
                _ => throw new FormatException("the op must be poll, shown, pin, credentials or locked, each with its own fields"),
            };
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so the FormatExceptions thrown above pass through with
            // their own messages.
            throw new FormatException("the request is not JSON");
        }
    }
}

/// <summary>One message the broker gives a sensor: an instruction, or an answer to what it told
/// the broker. No name, path or identity beyond the message id.</summary>
public sealed record SessionLockTrayReply(
    string Op,
    string? Id      = null,
    string? Message = null,
    int     Seconds = 0,
    bool    Ok      = false,
    string? Detail  = null)
{
    public const string None   = "none";
    public const string Banner = "banner";
    public const string Lock   = "lock";
    public const string Result = "result";

    /// <summary>
    /// seconds is written only for a banner, and a result always carries ok and detail, with a null
    /// detail written as an empty string.
    /// </summary>
    public byte[] ToLine()
    {
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["op"] = Op };
        if (Id != null)      fields["id"]      = Id;
        if (Message != null) fields["message"] = Message;
        if (Op == Banner)    fields["seconds"] = Seconds;
        if (Op == Result) { fields["ok"] = Ok; fields["detail"] = Detail ?? ""; }
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields) + "\n");
    }

    /// <summary>
    /// Unlike the request side there is no size check, and odd values fall back to defaults instead
    /// of failing: a missing message becomes empty, and seconds that is missing or outside 1 to 120
    /// becomes 30, so 0 or 300 both give 30.
    /// </summary>
    public static SessionLockTrayReply Parse(ReadOnlySpan<byte> line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line.ToArray());
            var root = doc.RootElement;
            // Absent keys and values that are not strings both read as null.
            string? Get(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return Get("op") switch
            {
                None   => new SessionLockTrayReply(None),
                Banner => new SessionLockTrayReply(Banner, Get("id") ?? throw new FormatException("a banner has an id"),
                    Get("message") ?? "", root.TryGetProperty("seconds", out var s) && s.TryGetInt32(out var n) && n is > 0 and <= 120 ? n : 30),
                Lock   => new SessionLockTrayReply(Lock, Get("id") ?? throw new FormatException("a lock has an id")),
                Result => new SessionLockTrayReply(Result, null, null, 0,
                    root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True, Get("detail")),
                _ => throw new FormatException("not an answer the sensor gives"),
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A root that is not an object makes TryGetProperty throw InvalidOperationException,
            // so both exception types end up here with the same message.
            throw new FormatException("the sensor's answer is not JSON");
        }
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace LansaVio.Agent;

/// <summary>
/// A tamper-evident chain of finding lines. Every sealed line carries a
/// sequence number ("seq"), the hash of the line before it ("prev", 64 zeros
/// for the first) and its own hash ("hash": SHA-256, lowercase hex, of the
/// JSON of the line's other fields in key order). Changing, deleting or
/// inserting a line breaks the chain from there on, and verification names
/// the line.
/// </summary>
public static class FindingsChain
{
    public static readonly string Genesis = new string('0', 64);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static (byte[] Line, string Hash) Seal(SortedDictionary<string, object?> record, long seq, string previous)
    {
        ArgumentNullException.ThrowIfNull(record);
        // seq and prev are set and any old hash is removed before hashing, so the hash covers the
        // link to the line before. The sorted dictionary fixes key order, so Verify rebuilds the
        // same bytes.
        record["seq"] = seq;
        record["prev"] = previous;
        record.Remove("hash");
        string hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(record, Json))).ToLowerInvariant();
        // The hash is added only after it is computed, so the written line is the hashed JSON plus
        // one "hash" key.
        record["hash"] = hash;
        return (JsonSerializer.SerializeToUtf8Bytes(record, Json), hash);
    }

    /// <summary>
    /// The sequence number and hash of the last sealed line of a file; null when
    /// the file is missing, unreadable, has no sealed line or its last sealed
    /// line is not valid.
    /// </summary>
    public static (long Seq, string Hash)? Head(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        string? last = null;
        try
        {
            foreach (string line in File.ReadLines(path))
            {
                // Only a text match; a line that mentions "hash": inside a value also counts as
                // the last sealed line.
                if (line.Contains("\"hash\":", StringComparison.Ordinal))
                {
                    last = line;
                }
            }
        }
        catch (IOException)
        {
            return null;
        }
        if (last is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(last);
            return (document.RootElement.GetProperty("seq").GetInt64(),
                    document.RootElement.GetProperty("hash").GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies the chains of the given files: the first problem found, or
    /// null when every chained line's hash, sequence and link check out.
    /// Lines without a hash before the chain starts are skipped; after it
    /// starts they are an error.
    /// </summary>
    public static string? Verify(IEnumerable<string> files, out long checkedLines)
    {
        checkedLines = 0;
        string? chainHash = null;
        long chainSeq = 0;
        bool unchainedSeen = false;
        // Files are read in the order given and form one chain, so the seq and prev of a file's
        // first line must follow on from the end of the file before it. Missing files are skipped.
        foreach (string file in files.Where(File.Exists))
        {
            int lineNumber = 0;
            foreach (string raw in File.ReadLines(file))
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                string name = Path.GetFileName(file) + " line " + lineNumber;
                string declaredHash;
                long seq;
                string previous;
                var record = new SortedDictionary<string, object?>(StringComparer.Ordinal);
                try
                {
                    using var document = JsonDocument.Parse(raw);
                    var root = document.RootElement;
                    if (!root.TryGetProperty("hash", out var hashElement))
                    {
                        if (chainHash is not null)
                        {
                            return name + ": no hash after the chain started";
                        }
                        unchainedSeen = true;
                        continue;
                    }
                    declaredHash = hashElement.GetString()!;
                    seq = root.GetProperty("seq").GetInt64();
                    previous = root.GetProperty("prev").GetString()!;
                    foreach (var member in root.EnumerateObject())
                    {
                        if (member.Name != "hash")
                        {
                            // Values are cloned because the document is disposed at the end of the
                            // try block, before the record is serialised.
                            record[member.Name] = member.Value.Clone();
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
                {
                    return name + ": not a valid finding line";
                }
                string seqText = seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Re-serialising the parsed values must give the bytes Seal hashed; a line whose
                // JSON differs only in spacing or key order still verifies.
                string canonical = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(record, Json))).ToLowerInvariant();
                if (!string.Equals(canonical, declaredHash, StringComparison.Ordinal))
                {
                    return name + " (seq " + seqText + "): its content does not match its hash";
                }
                if (chainHash is not null)
                {
                    if (!string.Equals(previous, chainHash, StringComparison.Ordinal) || seq != chainSeq + 1)
                    {
                        return name + " (seq " + seqText + "): it does not follow the line before (a line was removed, added or moved)";
                    }
                }
                else if (unchainedSeen && (seq != 1 || !string.Equals(previous, Genesis, StringComparison.Ordinal)))
                {
                    return name + " (seq " + seqText + "): unchained lines come before a chain that does not start at the beginning (hashes were removed)";
                }
                chainHash = declaredHash;
                chainSeq = seq;
                checkedLines++;
            }
        }
        return null;
    }

    /// <summary>
    /// Chain head shown on the heartbeat: "seq-hash16" (the first 16 characters
    /// of the hash, or the whole hash when shorter).
    /// </summary>
    public static string? HeartbeatValue(long seq, string hash) =>
        seq.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + (hash.Length >= 16 ? hash[..16] : hash);
}

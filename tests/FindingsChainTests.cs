/*
 * Checks the hash-chained findings log. Records are sealed in turn from Genesis, each with its
 * sequence number and the previous hash. Verify and Head then read the file back to report the
 * first break, or the last sequence number and hash.
 */
using LansaVio.Agent;

namespace LansaVio.Tests;

public sealed class FindingsChainTests
{
    [Fact]
    public void VerifyNamesTheLineAfterARemovedOne()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "findings.jsonl");
        string previous = FindingsChain.Genesis;
        var lines = new List<string>();
        for (long seq = 1; seq <= 3; seq++)
        {
            var record = new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["rule"] = "r" + seq };
            // Seal returns the line's bytes and the hash that the next record must chain from.
            var (line, hash) = FindingsChain.Seal(record, seq, previous);
            lines.Add(System.Text.Encoding.UTF8.GetString(line));
            previous = hash;
        }
        File.WriteAllLines(file, lines);
        Assert.Null(FindingsChain.Verify([file], out long count));
        Assert.Equal(3, count);
        Assert.Equal((3L, previous), FindingsChain.Head(file));

        // With the middle record removed, Verify blames the record after the gap, naming its place
        // in the file and its seq 3.
        File.WriteAllLines(file, [lines[0], lines[2]]);
        Assert.Contains("line 2 (seq 3)", FindingsChain.Verify([file], out _));
        // A seq that is no whole number is named as a bad line, and the chain does not resume from it.
        File.WriteAllLines(file, [lines[0].Replace("\"seq\":1}", "\"seq\":1.5}")]);
        Assert.Equal("findings.jsonl line 1: not a valid finding line", FindingsChain.Verify([file], out _));
        Assert.Null(FindingsChain.Head(file));
    }
}

/*
 * Exercises the threat-feed code. ThreatIndicators parses plain-text lists of networks, single
 * addresses and domains, and traces a matching address or domain back to the list that supplied
 * it. PublicThreatLists applies per-source acceptance checks. ServerAddressListFormat writes and
 * parses a versioned, tab-separated list of server addresses with reasons and expiries.
 */
using System.Text;
using LansaVio.Core.Feeds;

namespace LansaVio.Tests;

public sealed class FeedsTests
{
    [Fact]
    public void ThreatListsAreParsedAndMatched()
    {
        var indicators = new ThreatIndicators();
        // Comment lines, blank lines and trailing '; ...' remarks are skipped. Five entries are
        // examined: four are accepted (three networks and a domain) and one is refused.
        var drop = indicators.Add("Spamhaus DROP",
            "; Spamhaus DROP List\n\n# another comment\n1.10.16.0/20 ; SBL256894\r\n2001:db8::/32 ; SBL1\n203.0.113.7\nnot an entry!\nEvil.Example.\n");
        Assert.Equal(new ListValidation(5, 4, 1), drop);
        indicators.Add("Tor exits", "203.0.113.7\n1.10.16.5\n");
        Assert.Equal((4, 1), (indicators.NetworkCount, indicators.DomainCount));

        Assert.Equal("Spamhaus DROP", indicators.MatchAddress("1.10.31.255"));
        Assert.Equal("Tor exits", indicators.MatchAddress("1.10.16.5"));
        Assert.Equal("Spamhaus DROP", indicators.MatchAddress("::ffff:203.0.113.7"));
        Assert.Equal("Spamhaus DROP", indicators.MatchAddress("2001:db8:1::9"));
        Assert.Null(indicators.MatchAddress("1.10.32.0"));
        Assert.Null(indicators.MatchAddress("1.10.16.0/24"));
        // Domain matching ignores case and a trailing dot and covers subdomains. A bare label
        // equal to the last part is no match.
        Assert.Equal("Spamhaus DROP", indicators.MatchDomain("CDN.evil.example."));
        Assert.Null(indicators.MatchDomain("example"));

        var source = PublicThreatLists.Find("spamhaus-dropv6")!;
        // Twenty well-formed /48 lines after a comment header are all accepted. One unparseable
        // line makes the whole check throw, and a lone /32 line is refused as well.
        var good = string.Concat(Enumerable.Range(1, 20).Select(i => $"2001:db8:{i:x}::/48 ; SBL{i}\n"));
        Assert.Equal(20, PublicThreatLists.Check(source, "; header\n" + good).Accepted);
        Assert.Throws<InvalidDataException>(() => PublicThreatLists.Check(source, good + "garbage line\n"));
        Assert.Throws<InvalidDataException>(() => PublicThreatLists.Check(source, "2001:db8::/32\n"));
    }

    [Fact]
    public void ServerAddressListRoundTripsAndRefusesMalformedLists()
    {
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The first entry is a single address with a reason, an expiry and a set flag; the second
        // is a /24 with no reason or expiry.
        var document = new ServerAddressDocument(12, new DateTimeOffset(2029, 5, 6, 7, 8, 9, TimeSpan.Zero),
            [new("203.0.113.7", "scanner", expires, true), new("198.51.100.0/24", "", null, false)]) { ListId = "fleet-1" };
        var text = Encoding.UTF8.GetString(ServerAddressListFormat.Format(document));
        Assert.StartsWith("# lansavio-server-addresses v1\n", text);

        Assert.True(ServerAddressListFormat.TryParse(text + "203.0.113.007\t-\t-\tagain\n", out var parsed, out var rejected));
        Assert.Null(rejected);
        Assert.Equal((12L, "fleet-1", document.GeneratedUtc), (parsed!.Version, parsed.ListId, parsed.GeneratedUtc));
        Assert.Equal(document.Entries, parsed.Entries);
        Assert.True(parsed.Entries[0].IsSingleAddress);
        Assert.False(parsed.Entries[1].IsSingleAddress);
        // ExpiredAt is already true at the expiry instant itself.
        Assert.True(parsed.Entries[0].ExpiredAt(expires));

        // Tabs and line breaks become single spaces, so a reason cannot break the tab-separated
        // layout.
        Assert.Equal("a b", ServerAddressListFormat.CleanReason("a\t\r\n b"));

        // Each of these must fail with no document and a reason: a wrong header, a missing version
        // line, a space in the list id, a domain in the address column, or a word where a time
        // belongs.
        foreach (var broken in new[]
        {
            text.Replace("# lansavio-server-addresses v1", "# aegis-server-addresses v1"),
            text.Replace("# version 12\n", ""),
            text.Replace("fleet-1", "fleet 1"),
            text + "example.com\t-\t-\tx\n",
            text + "192.0.2.1\tsoon\t-\tx\n",
        })
        {
            Assert.False(ServerAddressListFormat.TryParse(broken, out var none, out var why));
            Assert.Null(none);
            Assert.NotNull(why);
        }
    }
}

/*
 * Tests the Linux sensor pieces: syslog and journal parsing, log rules that count SSH failures in
 * a sliding window and judge sudo, su, account and kernel lines, and an auth log tail that
 * survives rotation and truncation. It also covers polling with state kept across instances,
 * restart notices, /proc/net socket parsing with first-seen listener learning, file and account
 * comparisons, and kernel tracer record reading. Tests that touch files build them under a
 * temporary folder passed in as the root.
 */
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;
using LansaVio.Platform.Linux;

namespace LansaVio.Tests;

public sealed class LinuxTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// The '!' only silences the nullable warning, so a line the parser refuses would put null into
    /// the list.
    /// </summary>
    private static List<LinuxLogEntry> Lines(params string[] lines)
        => [.. lines.Select(line => LinuxLogParser.ParseSyslog(line, Now, TimeZoneInfo.Utc)!)];

    private static string TempDirectory() => Directory.CreateTempSubdirectory("lansavio-linux-").FullName;

    [Fact]
    public void SshFailuresCountOnlyInsideTheWindowAndProbingIsNamed()
    {
        // Three failures within five minutes make brute force. ProbeThreshold 3 sets how many
        // preauth closes from one address count as probing.
        var rules = new LinuxLogRules(3, TimeSpan.FromMinutes(5), null) { ProbeThreshold = 3 };
        const string failed = " host sshd[9]: Failed password for root from 203.0.113.5 port 4022 ssh2";
        // Failures at 10:00:00, 10:00:10 and 10:06:00 do not fire, because the third is more than
        // five minutes after the first two.
        Assert.Empty(rules.Evaluate(Lines("Mar  4 10:00:00" + failed, "Mar  4 10:00:10" + failed, "Mar  4 10:06:00" + failed), "auth.log"));
        // The rules keep state between calls. Adding 10:06:30 and 10:07:00 puts three failures
        // (10:06:00, 10:06:30, 10:07:00) inside five minutes. The invalid-user line names a second
        // account, so two accounts are tried.
        var brute = Assert.Single(rules.Evaluate(Lines("Mar  4 10:06:30" + failed,
            "Mar  4 10:07:00 host sshd[9]: Failed password for invalid user ann from 203.0.113.5 port 4022 ssh2"), "auth.log"));
        Assert.Equal(("ssh_bruteforce", Severity.High, "203.0.113.5"), (brute.Rule, brute.Severity, brute.Source));
        Assert.Equal(3, brute.Evidence!["failures"]);
        Assert.Equal(2, brute.Evidence["accounts_tried"]);

        const string closed = " host sshd[9]: Connection closed by 198.51.100.7 port 50000 [preauth]";
        // Closes at 10:10:00 and 10:10:01 stay below the threshold. The third, one second later,
        // reaches 3 and is reported as ssh_probing.
        Assert.Empty(rules.Evaluate(Lines("Mar  4 10:10:00" + closed, "Mar  4 10:10:01" + closed), "auth.log"));
        Assert.Equal("ssh_probing", Assert.Single(rules.Evaluate(Lines("Mar  4 10:10:02" + closed), "auth.log")).Rule);
    }

    [Fact]
    public void SudoSuAccountAndKernelLinesAreJudged()
    {
        // Eight lines give six findings in order. The shell-change line and the out-of-tree taint
        // line give none, and the signature-failure line names its module in Subject.
        var findings = new LinuxLogRules(3, TimeSpan.FromMinutes(5), null).Evaluate(Lines(
            "Mar  4 10:00:00 host sudo:    alice : 3 incorrect password attempts ; TTY=pts/0 ; PWD=/ ; USER=root ; COMMAND=/bin/sh",
            "Mar  4 10:00:01 host sudo:      bob : user NOT in sudoers ; TTY=pts/1 ; PWD=/ ; USER=root ; COMMAND=/bin/sh",
            "Mar  4 10:00:02 host su[77]: FAILED SU (to root) bob on pts/1",
            "Mar  4 10:00:03 host useradd[80]: new user: name=eve, UID=0, GID=0, home=/root, shell=/bin/bash, from=/dev/pts/0",
            "Mar  4 10:00:04 host usermod[81]: add 'mallory' to group 'sudo'",
            "Mar  4 10:00:05 host usermod[82]: change user 'eve' shell from '/bin/bash' to '/usr/sbin/nologin'",
            "Mar  4 10:00:06 host kernel: [   30.000001] evil: loading out-of-tree module taints kernel.",
            "Mar  4 10:00:07 host kernel: [ 4000.5] rootkit: module verification failed: signature and/or required key missing - tainting kernel"), "auth.log");
        Assert.Equal(new[] { "sudo_failure", "sudo_refused", "su_failure", "new_user", "group_add", "kernel_module" }, findings.Select(f => f.Rule));
        Assert.Equal(new[] { Severity.Medium, Severity.Medium, Severity.Medium, Severity.Critical, Severity.High, Severity.Medium }, findings.Select(f => f.Severity));
        Assert.Equal("rootkit", findings[^1].Subject);
    }

    [Fact]
    public void SyslogTimesTakeTheYearNearestToNowAndTheZoneGiven()
    {
        // A fixed +2 hour zone with no daylight rules, so its offset is the same on every date.
        var plusTwo = TimeZoneInfo.CreateCustomTimeZone("plus-two", TimeSpan.FromHours(2), "plus-two", "plus-two");
        var newYear = new DateTimeOffset(2025, 1, 1, 0, 10, 0, TimeSpan.Zero);
        // Syslog stamps have no year, so the nearest one is chosen. A Dec 31 stamp read ten
        // minutes into a year falls in the previous year, and a Jan 1 stamp read fifty minutes
        // before midnight goes forward.
        var old = LinuxLogParser.ParseSyslog("Dec 31 23:59:58 host sshd[1]: x", newYear, TimeZoneInfo.Utc)!;
        Assert.Equal(new DateTimeOffset(2024, 12, 31, 23, 59, 58, TimeSpan.Zero), old.At);
        var ahead = LinuxLogParser.ParseSyslog("Jan  1 00:00:05 host sshd[1]: x", newYear.AddHours(-1), TimeZoneInfo.Utc)!;
        Assert.Equal(2025, ahead.At.Year);
        // In the +2 zone, 01:00 local is 23:00 UTC the day before, and the result keeps the +02:00
        // offset.
        var zoned = LinuxLogParser.ParseSyslog("Jan  1 01:00:00 host sudo: y", newYear, plusTwo)!;
        Assert.Equal((new DateTimeOffset(2024, 12, 31, 23, 0, 0, TimeSpan.Zero), TimeSpan.FromHours(2), "sudo", "y"), (zoned.At, zoned.At.Offset, zoned.Program, zoned.Message));
        // Stamps with their own offset ignore the zone passed in. The -05:00 offset moves 23:59:59
        // to 04:59:59 UTC, and .123456 seconds is kept as 123 ms plus 4560 ticks.
        var precise = LinuxLogParser.ParseSyslog("2024-12-31T23:59:59.123456-05:00 host sshd-session[5]: z", newYear, plusTwo)!;
        Assert.Equal(new DateTimeOffset(2025, 1, 1, 4, 59, 59, 123, TimeSpan.Zero).AddTicks(4560), precise.At);
        // Kernel lines set Kernel, take the bracketed seconds since boot (12.5) and strip that
        // prefix from Message. SenderVerified stays null for syslog input, and a line with no
        // stamp parses to null.
        var kernel = LinuxLogParser.ParseSyslog("Jan  1 00:00:00 host kernel: [   12.5] m: hello", newYear, TimeZoneInfo.Utc)!;
        Assert.Equal((true, TimeSpan.FromSeconds(12.5), "m: hello", (bool?)null), (kernel.Kernel, kernel.SinceBoot, kernel.Message, kernel.SenderVerified));
        Assert.Null(LinuxLogParser.ParseSyslog("-- MARK --", newYear, TimeZoneInfo.Utc));
    }

    [Fact]
    public void JournalIsReadOnFromItsCursorAndForgedSendersAreIgnored()
    {
        var root = TempDirectory();
        var script = Path.Combine(root, "journalctl");
        // A fake journalctl answers by its arguments. --lines=1 prints one c0 record, and cursor
        // bad fails on stderr. Anything else prints three real sshd failures, one record whose
        // _COMM differs from its identifier, and a kernel record whose MESSAGE is a byte array.
        // Carriage returns are stripped so /bin/sh can run the script.
        File.WriteAllText(script, """
            #!/bin/sh
            case "$*" in
            *--lines=1*) echo '{"__CURSOR":"c0","__REALTIME_TIMESTAMP":"1","MESSAGE":"old"}' ;;
            *--after-cursor=bad*) echo 'Failed to seek to cursor: Invalid argument' >&2; exit 1 ;;
            *) for i in 1 2 3; do echo '{"__CURSOR":"c'$i'","__REALTIME_TIMESTAMP":"1741084200000000","__MONOTONIC_TIMESTAMP":"9000000000","SYSLOG_IDENTIFIER":"sshd","_COMM":"sshd","MESSAGE":"Failed password for root from 192.0.2.9 port 22 ssh2"}'; done
               echo '{"__CURSOR":"c4","__REALTIME_TIMESTAMP":"1741084200000000","SYSLOG_IDENTIFIER":"sshd","_COMM":"logger","MESSAGE":"Failed password for root from 192.0.2.10 port 22 ssh2"}'
               echo '{"__CURSOR":"c5","__REALTIME_TIMESTAMP":"1741084200000000","_TRANSPORT":"kernel","MESSAGE":[101,118,105,108]}' ;;
            esac
            """.Replace("\r", ""));
        // SetUnixFileMode is not supported on Windows, so this test needs a Unix host.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // With no var/log/journal under root, Read reports no journal in Note and returns the
        // given cursor unchanged.
        var none = JournalReader.Read(script, "c0", root, 100);
        Assert.True(JournalReader.NoJournal(none.Note));
        Assert.Equal("c0", none.Cursor);

        Directory.CreateDirectory(Path.Combine(root, "var/log/journal/m"));
        File.WriteAllText(Path.Combine(root, "var/log/journal/m/system.journal"), "");
        // Once a journal file exists, a read without a cursor only takes the current head (c0 from
        // the --lines=1 answer) and returns no entries.
        var first = JournalReader.Read(script, null, root, 100);
        Assert.Equal((0, "c0"), (first.Entries.Count, first.Cursor));
        var read = JournalReader.Read(script, "c0", root, 100);
        // Reading on from c0 returns all five records and ends at c5. The byte-array message comes
        // back as text under program kernel.
        Assert.Equal(("c5", 5), (read.Cursor, read.Entries.Count));
        Assert.Equal((true, "kernel", "evil"), (read.Entries[4].Kernel, read.Entries[4].Program, read.Entries[4].Message));
        // A __MONOTONIC_TIMESTAMP of 9000000000 microseconds gives 9000 seconds since boot.
        Assert.Equal(TimeSpan.FromSeconds(9000), read.Entries[0].SinceBoot);
        var rules = new LinuxLogRules(3, TimeSpan.FromMinutes(5), null);
        Assert.Equal("192.0.2.9", Assert.Single(rules.Evaluate(read.Entries, "journal")).Source);
        Assert.Equal(1, rules.UnverifiedIgnored);
        // A limit of 2 stops after c1 and c2, so the cursor only moves over what was read.
        Assert.Equal("c2", JournalReader.Read(script, "c0", root, 2).Cursor);
        // A cursor journalctl rejects gives a null cursor, with the stderr text as Note.
        var bad = JournalReader.Read(script, "bad", root, 100);
        Assert.Equal((null, "Failed to seek to cursor: Invalid argument"), (bad.Cursor, bad.Note));
    }

    [Fact]
    public void TailReadsWholeLinesOnAcrossRotationAndTruncation()
    {
        var path = Path.Combine(TempDirectory(), "auth.log");
        File.WriteAllText(path, "a\n");
        var position = new LogPosition();
        // The first read returns nothing, so the 'a' already in the file is not returned.
        Assert.Empty(AuthLogTail.Read(path, "/var/log/auth.log", position));
        File.AppendAllText(path, "b\nc");
        // 'c' has no newline yet, so it is held back until its line is complete.
        Assert.Equal(["b"], AuthLogTail.Read(path, "/var/log/auth.log", position));
        File.AppendAllText(path, "\nd\n");
        File.Move(path, path + ".1");
        File.WriteAllText(path, "e\n");
        // After rotation, the rest of the old file ('c' completed, then 'd') comes before 'e' from
        // the new file.
        Assert.Equal(["c", "d", "e"], AuthLogTail.Read(path, "/var/log/auth.log", position));
        File.WriteAllText(path, "f\n");
        // Overwriting the file with different content of the same length is still read as new,
        // giving 'f'. A further read returns nothing.
        Assert.Equal(["f"], AuthLogTail.Read(path, "/var/log/auth.log", position));
        Assert.Empty(AuthLogTail.Read(path, "/var/log/auth.log", position));
    }

    [Fact]
    public void SourcesReadTheAuthLogOnAcrossRestarts()
    {
        var root = TempDirectory();
        var state = TempDirectory();
        Directory.CreateDirectory(Path.Combine(root, "var/log"));
        var log = Path.Combine(root, "var/log/auth.log");
        File.WriteAllText(log, "Mar  4 10:00:00 host sshd[1]: Failed password for root from 192.0.2.1 port 22 ssh2\n");
        // Every source but the auth log files is turned off, and the brute-force threshold is 3
        // failures.
        var settings = LinuxSourceSettings.Default with { Logs = LinuxLogMode.Files, Root = root, FileScans = false, Network = false, ListeningPorts = false, KernelModules = false, RebootRequired = false, SshNewSources = false, SshFailures = 3 };
        // The first poll returns nothing for the line already in the log.
        Assert.Empty(new LinuxSources(settings, state, ThreatIndicators.Empty).Poll(DateTimeOffset.UtcNow));
        // The appended lines carry the current local time in syslog form, so they fall inside the
        // window around the UtcNow passed to Poll.
        var stamp = DateTimeOffset.Now.ToString("MMM dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        File.AppendAllLines(log, Enumerable.Repeat(stamp + " host sshd[1]: Failed password for root from 192.0.2.1 port 22 ssh2", 3));
        // A new instance over the same state folder reads the three new lines and reports one
        // brute-force detection. A third instance then finds nothing, so the read position was
        // saved in the state folder.
        var sources = new LinuxSources(settings, state, ThreatIndicators.Empty);
        var detection = Assert.Single(sources.Poll(DateTimeOffset.UtcNow));
        Assert.Equal(("auth.ssh_bruteforce", "192.0.2.1"), (detection.Category, detection.Source));
        Assert.Empty(new LinuxSources(settings, state, ThreatIndicators.Empty).Poll(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void RestartIsReportedOncePerEpisodeFromFlagsOrKernels()
    {
        var root = TempDirectory();
        var state = TempDirectory();
        Directory.CreateDirectory(Path.Combine(root, "run"));
        Directory.CreateDirectory(Path.Combine(root, "proc/sys/kernel"));
        Directory.CreateDirectory(Path.Combine(root, "boot"));
        File.WriteAllText(Path.Combine(root, "run/reboot-required"), "");
        // libc6 is listed twice, so the evidence counts two distinct packages.
        File.WriteAllText(Path.Combine(root, "run/reboot-required.pkgs"), "libc6\nlibc6\nopenssl\n");
        File.WriteAllText(Path.Combine(root, "proc/sys/kernel/osrelease"), "6.1.0-9-amd64\n");
        var settings = LinuxSourceSettings.Default with { Logs = LinuxLogMode.Off, Root = root, FileScans = false, Network = false, ListeningPorts = false, KernelModules = false };
        var sources = new LinuxSources(settings, state, ThreatIndicators.Empty);
        // The first poll gives one pending notice. A minute later the poll is silent, while
        // RestartPending and its start time stay set.
        var notice = Assert.Single(sources.Poll(Now));
        Assert.Equal((LinuxRestartNotices.PendingCategory, (object)2), (notice.Category, notice.Evidence["packages"]));
        Assert.Empty(sources.Poll(Now.AddMinutes(1)));
        Assert.Equal((true, (DateTimeOffset?)Now), (sources.RestartPending, sources.RestartPendingSince));

        // Removing the flag clears RestartPending without a new notice.
        File.Delete(Path.Combine(root, "run/reboot-required"));
        Assert.Empty(sources.Poll(Now.AddMinutes(2)));
        Assert.False(sources.RestartPending);
        // Two newer kernel images appear next to the running 6.1.0-9-amd64. One new notice
        // follows, flagged as kernel, and 6.1.0-10-amd64 rather than the -rt- image is reported as
        // newest installed.
        File.WriteAllText(Path.Combine(root, "boot/vmlinuz-6.1.0-10-amd64"), "");
        File.WriteAllText(Path.Combine(root, "boot/vmlinuz-6.1.0-11-rt-amd64"), "");
        Assert.Single(sources.Poll(Now.AddMinutes(3)));
        Assert.Equal(["kernel"], sources.RestartFlags);
        Assert.Equal(((object)LinuxRestartCheck.KernelMethod, (object)"6.1.0-10-amd64"), (sources.Status()["restart_check"], sources.Status()["kernel_newest_installed"]));
    }

    [Fact]
    public void ProcNetListenersAreLearnedThenReported()
    {
        // Rows follow /proc/net/tcp: addresses and ports in hex, state 0A listening and 01
        // established. The garbage row is skipped, leaving three sockets.
        const string table = """
              sl  local_address rem_address   st tx_queue rx_queue tr tm->when retrnsmt   uid  timeout inode
               0: 00000000:0016 00000000:0000 0A 00000000:00000000 00:00000000 00000000     0        0 101 1
               1: 0100007F:2328 00000000:0000 0A 00000000:00000000 00:00000000 00000000  1000        0 102 1
               2: 0F02000A:0016 0100A8C0:C350 01 00000000:00000000 00:00000000 00000000     0        0 103 1
               3: garbage
            """;
        var sockets = ProcNet.Parse(table, "tcp", true);
        Assert.Equal(3, sockets.Count);
        Assert.Equal(new ProcNetSocket("tcp", "10.0.2.15", 22, "192.168.0.1", 50000, ProcNet.Established, 0, 103), sockets[2]);
        // With the IPv6 flag set, a 32-digit IPv4-mapped value reduces to plain 127.0.0.1.
        Assert.Equal("127.0.0.1", ProcNet.DecodeAddress("0000000000000000FFFF00000100007F", true));

        // With loopbackListeners false, listeners bound to loopback are not reported.
        var rules = new NetworkRules(null, loopbackListeners: false);
        // The first call only learns the current listeners and reports none.
        Assert.Empty(rules.NewListeners(sockets, Now, _ => null, _ => "root"));
        // Adding 8080 on all addresses and 9090 on loopback reports only 8080, with the process
        // lookup giving nc. The repeat call reports nothing, since 8080 is now known.
        var added = sockets.Append(sockets[0] with { LocalPort = 8080, Inode = 104 }).Append(sockets[1] with { LocalPort = 9090 });
        var finding = Assert.Single(rules.NewListeners(added, Now, _ => "nc", _ => "root"));
        Assert.Equal(("new_listener", "8080", (object?)"tcp:0.0.0.0:8080"), (finding.Rule, finding.Subject, finding.Evidence!["listener"]));
        Assert.Empty(rules.NewListeners(added, Now, _ => "nc", _ => "root"));
    }

    [Fact]
    public void FileRulesJudgeKeysPreloadAccountsAndModules()
    {
        // Builds a watched file from a hash and its keys, with Entries equal to the key count.
        WatchedFile File(string hash, params string[] keys) => new() { Sha256 = hash, Keys = [.. keys], Entries = keys.Length };
        // An authorized_keys file that gains one key under a new hash is High, with added = 1.
        var keys = LinuxFileRules.Compare("ssh_keys", new Dictionary<string, WatchedFile> { ["/home/ann/.ssh/authorized_keys"] = File("1", "k1") },
            new Dictionary<string, WatchedFile> { ["/home/ann/.ssh/authorized_keys"] = File("2", "k1", "k2") }, Now, _ => "ann");
        Assert.Equal((Severity.High, (object?)1), (Assert.Single(keys).Severity, Assert.Single(keys).Evidence!["added"]));
        // A new ld.so.preload that names a library is Critical; one with no entries gives no
        // finding.
        var preload = LinuxFileRules.Compare("preload", new Dictionary<string, WatchedFile>(), new Dictionary<string, WatchedFile> { ["/etc/ld.so.preload"] = File("3", "/x.so") }, Now, _ => "root");
        Assert.Equal(("ld_preload", Severity.Critical), (Assert.Single(preload).Rule, preload[0].Severity));
        Assert.Empty(LinuxFileRules.Compare("preload", new Dictionary<string, WatchedFile>(), new Dictionary<string, WatchedFile> { ["/etc/ld.so.preload"] = File("4") }, Now, _ => "root"));
        // An existing account moved to UID 0 gives uid_zero, ahead of new_user for the added
        // account.
        var accounts = LinuxFileRules.CompareAccounts(new Dictionary<string, string> { ["bob"] = "1000" }, new Dictionary<string, string> { ["bob"] = "0", ["eve"] = "1001" }, Now);
        Assert.Equal(["uid_zero", "new_user"], accounts.Select(f => f.Rule));
        // 'early' first appears under the one-minute value and is not reported, and it is not
        // reported later either. The set is therefore updated in place, while the unseen 'late' is
        // reported under one hour.
        HashSet<string> seen = ["ext4"];
        Assert.Empty(LinuxFileRules.CompareModules(seen, ["ext4", "early"], TimeSpan.FromMinutes(1), Now));
        Assert.Equal("late", Assert.Single(LinuxFileRules.CompareModules(seen, ["early", "late"], TimeSpan.FromHours(1), Now)).Subject);
    }

    [Fact]
    public void TracerFormatGivesFieldLayoutsAndReadsRecords()
    {
        // ParseFormat keeps offset, size and signedness for each field name in a tracefs event
        // format text.
        var fields = LinuxKernelTracer.ParseFormat("""
            name: sched_process_exec
            format:
            	field:unsigned short common_type;	offset:0;	size:2;	signed:0;
            	field:__data_loc char[] filename;	offset:8;	size:4;	signed:0;
            	field:pid_t pid;	offset:12;	size:4;	signed:1;
            	field:char comm[16];	offset:16;	size:16;	signed:0;
            """);
        Assert.Equal(new LinuxKernelTracer.Field(8, 4, false), fields["filename"]);
        // The record is 40 bytes. At 8, the __data_loc word packs offset 32 in its low 16 bits and
        // length 7 above them, pointing at the path written at 32. pid -5 sits at 12, and comm at
        // 16 ends at its NUL.
        var raw = new byte[40];
        BitConverter.TryWriteBytes(raw.AsSpan(8), (32u) | (7u << 16));
        BitConverter.TryWriteBytes(raw.AsSpan(12), -5);
        "bash\0"u8.CopyTo(raw.AsSpan(16));
        "/bin/sh"u8.CopyTo(raw.AsSpan(32));
        // Signed fields read back negative, TaskName stops at the NUL, and a field name not in the
        // layout reads as -1.
        Assert.Equal(("/bin/sh", -5L, "bash", -1L), (LinuxKernelTracer.DataLocString(raw, fields, "filename"), LinuxKernelTracer.Integer(raw, fields, "pid"),
            LinuxKernelTracer.TaskName(raw, fields, "comm"), LinuxKernelTracer.Integer(raw, fields, "missing")));
    }
}

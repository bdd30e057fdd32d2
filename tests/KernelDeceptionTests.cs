/*
 * Tests two detection sources. KernelRules turns process-start, process-access and process-control
 * kernel events into detections, using a path trust test and holding back repeats for an interval.
 * DecoyFiles plants bait files and keeps their state on disk across instances. It re-plants
 * changed or deleted bait and reports opens by other programs, skipping the sensor's own process
 * and listed programs.
 */
using LansaVio.Core.Deception;
using LansaVio.Core.Kernel;
using LansaVio.Core.Model;

namespace LansaVio.Tests;

public sealed class KernelDeceptionTests
{
    private static readonly DateTimeOffset At = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void KernelRulesJudgeStartsAndReachesAndHoldBackRepeats()
    {
        // Trusts any path under C:\Windows\, ignoring case. Later cases show this test clearing
        // both a temporary-folder program and a trusted reader of another process.
        var rules = new KernelRules(path => path.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase));
        // A shell started by a document editor is reported as child_shell with high severity.
        var shell = new KernelEvent(KernelEventKind.ProcessStart, At, 20, @"C:\Windows\System32\cmd.exe")
            { ParentPid = 10, ParentImage = @"C:\Program Files\Microsoft Office\root\WINWORD.EXE" };
        Detection found = rules.Evaluate(shell)!;
        Assert.Equal((KernelRules.SuspiciousProcess, Severity.High), (found.Category, found.Severity));
        Assert.Equal("child_shell", found.Evidence["rule"]);
        // The same event ten minutes later is held back, and it is reported again once RepeatAfter
        // has passed from the first report.
        Assert.Null(rules.Evaluate(shell with { At = At.AddMinutes(10) }));
        Assert.NotNull(rules.Evaluate(shell with { At = At + KernelRules.RepeatAfter }));
        // A shell under a web server parent is reported; the same shell under a scheduler parent
        // is not.
        Assert.NotNull(rules.Evaluate(new KernelEvent(KernelEventKind.ProcessStart, At, 30, "/usr/bin/sh") { ParentImage = "/usr/sbin/nginx" }));
        Assert.Null(rules.Evaluate(new KernelEvent(KernelEventKind.ProcessStart, At, 31, "/usr/bin/sh") { ParentImage = "/usr/sbin/cron" }));

        // A program in a temporary folder reports unless the trust test clears it.
        Assert.Equal(Severity.Medium, rules.Evaluate(new KernelEvent(KernelEventKind.ProcessStart, At, 40, "/dev/shm/x"))!.Severity);
        // The Windows temp path passes the trust test, so it gives nothing.
        Assert.Null(rules.Evaluate(new KernelEvent(KernelEventKind.ProcessStart, At, 41, @"C:\Windows\Temp\update.exe")));

        // Opening a process whose image is lsass.exe is credential access. An untrusted reader
        // under /tmp is also high severity.
        var read = new KernelEvent(KernelEventKind.ProcessAccess, At, 50, @"C:\Users\bob\dump.exe") { TargetPid = 600, TargetImage = @"C:\Windows\System32\lsass.exe" };
        Assert.Equal((KernelRules.CredentialAccess, Severity.High), (rules.Evaluate(read)!.Category, rules.Evaluate(read with { Pid = 51, Image = "/tmp/gdb2" })!.Severity));
        // A trusted reader, or a target pid equal to the reader's own pid, gives nothing. Changing
        // the kind to ProcessControl turns the same access into injection.
        Assert.Null(rules.Evaluate(read with { Image = @"C:\Windows\System32\svchost.exe" }));
        Assert.Null(rules.Evaluate(read with { TargetPid = 50 }));
        Assert.Equal(KernelRules.ProcessInjection, rules.Evaluate(read with { Kind = KernelEventKind.ProcessControl })!.Category);
        // An outbound connection to a public address on 443 yields nothing from these rules.
        Assert.Null(rules.Evaluate(new KernelEvent(KernelEventKind.Connect, At, 60, "/usr/bin/curl") { RemoteAddress = "203.0.113.5", RemotePort = 443 }));
        // Without a trust test nothing is trusted.
        Assert.NotNull(new KernelRules(null).Evaluate(read with { Image = @"C:\Windows\System32\svchost.exe" }));
    }

    [Fact]
    public void BaitFilesArePlantedCheckedAndTheirAccessesReported()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string folder = Path.Combine(root, "it-backup"), state = Path.Combine(root, "state");
        // The bait folder and the state folder are separate. The last argument lists programs
        // whose opens are ignored, as a later assertion shows.
        var files = new DecoyFiles(folder, state, ["/usr/bin/backup-tool"]);
        // The first Check plants every bait file and lists them all as lost without raising a
        // detection. The second finds them intact.
        Assert.Empty(files.Check(At, out var lost));
        Assert.Equal(files.Paths, lost);
        // Every planted file has more than 20 bytes of content.
        Assert.All(files.Paths, path => Assert.True(new FileInfo(path).Length > 20));
        Assert.Empty(files.Check(At, out lost));
        Assert.Empty(lost);

        // A change is found by the check (after a restart, from the kept state), and the file is planted again.
        string bait = files.Paths[0];
        File.AppendAllText(bait, "encrypted");
        // A fresh instance over the same state folder must still notice the change, so what counts
        // as unchanged comes from the kept state.
        files = new DecoyFiles(folder, state, ["/usr/bin/backup-tool"]);
        // The change is a critical ChangedCategory detection. The file is listed as lost and
        // written again without the appended text.
        Detection changed = Assert.Single(files.Check(At, out lost));
        Assert.Equal((DecoyFiles.ChangedCategory, Severity.Critical), (changed.Category, changed.Severity));
        Assert.Equal([bait], lost);
        Assert.DoesNotContain("encrypted", File.ReadAllText(bait));
        File.Delete(files.Paths[1]);
        // Deleting a file yields exactly one detection, whose summary says it was deleted.
        Assert.Contains("was deleted", Assert.Single(files.Check(At, out _)).Summary);

        // The sensor's own read proves the watch; ignored programs and other folders are no finding.
        files.SelfTest(At);
        Assert.Equal(false, Status(files)["verified"]);
        // The access carries Environment.ProcessId, the test's own pid; it flips verified to true
        // and is no finding.
        Assert.Null(files.Observe(new DecoyFileAccess(At, bait, "/usr/bin/lansavio-agent", "root", Environment.ProcessId, false)));
        Assert.Equal(true, Status(files)["verified"]);
        Assert.Null(files.Observe(new DecoyFileAccess(At, bait, "/usr/bin/backup-tool", "root", 7, false)));
        Assert.Null(files.Observe(new DecoyFileAccess(At, Path.Combine(root, "other.txt"), "/usr/bin/cat", "bob", 8, false)));

        // An open by any other program is high severity and records the program and pid in its
        // evidence.
        Detection open = files.Observe(new DecoyFileAccess(At, bait, "/usr/bin/cat", "bob", 9, false))!;
        Assert.Equal((DecoyFiles.Category, Severity.High, "/usr/bin/cat", 9L), (open.Category, open.Severity, open.Evidence["program"], open.Evidence["pid"]));
        // A second open by the same pid a minute later, even of another bait file, gives nothing.
        Assert.Null(files.Observe(new DecoyFileAccess(At.AddMinutes(1), files.Paths[2], "/usr/bin/cat", "bob", 9, false)));
        // An access with the last flag set is reported under ChangedCategory, from a new pid.
        Assert.Equal(DecoyFiles.ChangedCategory, files.Observe(new DecoyFileAccess(At, files.Paths[2], "/tmp/locker", "bob", 10, true))!.Category);
        // After the six observations above, the counters read 3 accesses and 1 ignored. Any change
        // in which events are tallied breaks this assertion.
        Assert.Equal((3L, 1L), ((long)Status(files)["accesses"]!, (long)Status(files)["ignored"]!));
    }

    /// <summary>
    /// Status takes a mechanism name; its result is cast to a dictionary to read verified, accesses
    /// and ignored.
    /// </summary>
    private static IDictionary<string, object?> Status(DecoyFiles files) => (IDictionary<string, object?>)files.Status("fanotify");
}

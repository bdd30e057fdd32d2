/*
 * Tests the Windows detection logic that needs no Windows APIs: Sysmon rules, the monitor's repeat
 * hold-back and counters, logon failure bursts, field parsing of event XML, the event catalog's
 * queries and detections, and the persistence baseline's comparison of scans. F builds ordinal
 * field maps and Rule returns only the name of the rule that fires, with no threat indicators.
 */
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;
using LansaVio.Core.Persistence;
using LansaVio.Platform.Windows;

namespace LansaVio.Tests;

public sealed class WindowsTests
{
    /// <summary>
    /// A fixed start time, so every window below is an offset from it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Field names are case-sensitive, and a repeated name throws as ToDictionary does.
    /// </summary>
    private static Dictionary<string, string> F(params (string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Null when no rule fires; signed lets a test decide the signature check.
    /// </summary>
    private static string? Rule(int id, Dictionary<string, string> fields, Func<string, bool>? signed = null) =>
        SysmonRules.Evaluate(id, fields, ThreatIndicators.Empty, signed)?.Rule;

    [Fact]
    public void SysmonRulesTellMalwareStepsFromOrdinaryEvents()
    {
        var office = SysmonRules.Evaluate(1, F(("Image", @"C:\Windows\System32\cmd.exe"),
            ("ParentImage", @"C:\Users\ann\Office\WINWORD.EXE")), ThreatIndicators.Empty);
        // A shell started by WINWORD.EXE fires at High severity.
        Assert.Equal(("office_child_shell", Severity.High), (office!.Rule, office.Severity));
        // Summaries carry file names only, never a path with the user's folder.
        Assert.DoesNotContain("ann", office.Summary);

        // rundll32 opening a URL handler is ordinary; running script through mshtml fires.
        Assert.Null(Rule(1, F(("Image", "rundll32.exe"), ("CommandLine", "rundll32 url.dll,FileProtocolHandler https://example.org/"))));
        Assert.Equal("lolbin_remote_code", Rule(1, F(("Image", "rundll32.exe"), ("CommandLine", "rundll32 javascript:\"\\..\\mshtml,RunHTMLApplication\""))));
        Assert.Equal("encoded_powershell", Rule(1, F(("Image", "powershell.exe"), ("CommandLine", "powershell -ec SQBFAFgA"))));
        // Bypassing the execution policy alone does not fire, only an encoded command.
        Assert.Null(Rule(1, F(("Image", "powershell.exe"), ("CommandLine", "powershell -ExecutionPolicy Bypass"))));

        var lsass = F(("TargetImage", @"C:\Windows\system32\lsass.exe"), ("SourceImage", @"C:\Temp\dump.exe"), ("GrantedAccess", "0x1010"));
        Assert.Equal("lsass_read", Rule(10, lsass));
        // Access mask 0x1010 on lsass fires, 0x1000 does not.
        Assert.Null(Rule(10, new(lsass) { ["GrantedAccess"] = "0x1000" }));
        // Click-to-Run is let through only with its own call trace and a Microsoft signature.
        var clickToRun = new Dictionary<string, string>(lsass)
        {
            ["SourceImage"] = @"C:\Program Files\Common Files\Microsoft Shared\ClickToRun\OfficeClickToRun.exe",
            ["GrantedAccess"] = "0x1410",
            ["CallTrace"] = @"C:\Windows\SYSTEM32\ntdll.dll+9d204|C:\Program Files\Common Files\Microsoft Shared\ClickToRun\OfficeClickToRun.exe+1c2",
        };
        // The same Click-to-Run access passes when the signature check says yes and fires when it
        // says no.
        Assert.Null(Rule(10, clickToRun, _ => true));
        Assert.Equal("lsass_read", Rule(10, clickToRun, _ => false));

        // A driver marked signed still fires when its signature status is Expired.
        Assert.Equal("unsigned_driver", Rule(6, F(("Signed", "true"), ("SignatureStatus", "Expired"), ("ImageLoaded", "x.sys"))));
        Assert.Equal("autorun_change", Rule(13, F(("EventType", "SetValue"), ("Image", @"C:\Users\ann\AppData\evil.exe"))));
        // Registry autoruns fire on SetValue, not DeleteValue.
        Assert.Null(Rule(13, F(("EventType", "DeleteValue"), ("Image", @"C:\Users\ann\AppData\evil.exe"))));
        Assert.Equal("image_replaced", Rule(25, F(("Type", "Image is replaced"), ("Image", "notepad.exe"))));
    }

    [Fact]
    public void SysmonMonitorHoldsBackRepeatsForTenMinutes()
    {
        var fields = F(("TargetImage", "lsass.exe"), ("SourceImage", @"C:\Temp\dump.exe"), ("GrantedAccess", "0x1fffff"));
        // Three lsass reads at minutes 0, 5 and 11 (ids 1 to 3), plus a notepad start that fires
        // nothing.
        var records = new[] { 0, 5, 11 }.Select((minutes, i) => new SysmonRecord(10, i + 1, T0.AddMinutes(minutes), fields))
            .Append(new SysmonRecord(1, 9, T0, F(("Image", "notepad.exe")))).ToList();
        var monitor = new SysmonMonitor();

        var found = monitor.Evaluate(records, ThreatIndicators.Empty);

        // Minute 5 is within ten minutes of the report at minute 0 and is held back; minute 11 is
        // past it and reported.
        Assert.Equal(new[] { 1L, 3L }, found.Select(item => item.Record.RecordId));
        // Four events evaluated, two reported, one held back, and both reports counted under
        // lsass_read.
        Assert.Equal((4L, 2L, 1L, 2L), (monitor.EventsEvaluated, monitor.FindingsReported, monitor.RepeatsSuppressed, monitor.ByRule["lsass_read"]));
        var detection = SysmonMonitor.ToDetection(found[0].Record, found[0].Finding);
        // A credential-access finding has no source address and is exempt from response.
        Assert.Equal(("host.credential_access", (string?)null, true), (detection.Category, detection.Source, detection.ResponseExempt));
        Assert.Equal("lsass_read", detection.Evidence["rule"]);

        // A listed destination names its address as the detection's source; the main list wins over the flag list.
        var listed = new ThreatIndicators();
        listed.Add("test list", "203.0.113.0/24\nevil.example");
        var connect = new SysmonRecord(3, 20, T0, F(("Initiated", "true"), ("DestinationIp", "203.0.113.9"), ("Image", @"C:\x\a.exe")));
        // The same list is passed as both the main and flag lists; the listed_destination rule
        // shows the main list won.
        var (record, finding) = Assert.Single(monitor.Evaluate([connect], listed, flagged: listed));
        Assert.Equal(("listed_destination", "203.0.113.9"), (finding.Rule, SysmonMonitor.ToDetection(record, finding).Source));
        // An inbound connection to the listed address does not fire.
        Assert.Null(SysmonRules.Evaluate(3, new Dictionary<string, string>(connect.Fields) { ["Initiated"] = "false" }, listed));
        // Case and a trailing dot in the query name do not stop the domain match.
        Assert.Equal("listed_domain", SysmonRules.Evaluate(22, F(("QueryName", "www.Evil.Example.")), listed)?.Rule);
    }

    [Fact]
    public void LogonBurstsReportTheTenthFailureOnceAndKeepLocalApart()
    {
        var bursts = new LogonBursts();
        Detection? last = null;
        // Ten failures 20 seconds apart cover 180 seconds, alternating plain and mapped forms of
        // one address.
        for (var i = 0; i < 10; i++)
        {
            // The mapped form of the address is the same host.
            var source = i % 2 == 0 ? "203.0.113.5" : "::ffff:203.0.113.5";
            last = bursts.Observe(new LogonFailure(At: T0.AddSeconds(20 * i), Source: source, LogonType: 10, Account: i < 5 ? "Admin" : "ADMIN"));
            // The first nine stay silent; only the tenth reports.
            if (i < 9) Assert.Null(last);
        }
        Assert.Equal(("host.brute_force", Severity.High, "203.0.113.5"), (last!.Category, last.Severity, last.Source));
        // Admin and ADMIN count as one account name.
        Assert.Equal(1, last.Evidence["account_names_tried"]);
        // An eleventh failure in the same burst is counted but not reported again.
        Assert.Null(bursts.Observe(new LogonFailure(T0.AddSeconds(200), "203.0.113.5", 3, "x")));
        Assert.Equal((11L, 1L), (bursts.FailuresSeen, bursts.BurstsReported));

        // Failures spread wider than the window never add up.
        var slow = new LogonBursts();
        // Twelve failures one minute apart never fire, so ten failures over nine minutes fall
        // outside the window.
        for (var i = 0; i < 12; i++) Assert.Null(slow.Observe(new LogonFailure(T0.AddMinutes(i), "198.51.100.7", 3, "a")));

        var local = new LogonBursts();
        Detection? burst = null;
        for (var i = 0; i < 10; i++) burst = local.Observe(new LogonFailure(T0.AddSeconds(i), i % 2 == 0 ? "-" : "127.0.0.1", 2, "u" + i));
        Assert.Equal(("host.logon_failures", Severity.Medium, (string?)null), (burst!.Category, burst.Severity, burst.Source));
    }

    [Fact]
    public void EventFieldsAreParsedForLogonsAndDecoys()
    {
        var xml = "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><EventData>" +
                  "<Data Name='TargetUserName'>ann</Data><Data Name='TargetDomainName'>CORP</Data><Data>unnamed</Data>" +
                  "<Data Name='LogonType'>3</Data><Data Name='IpAddress'>-</Data><Data Name='Long'>" + new string('x', 9000) + "</Data></EventData></Event>";
        var fields = SysmonEvents.Fields(xml);
        // Five named fields; the Data element with no name is dropped.
        Assert.Equal(5, fields.Count);
        // A 9000-character value is cut to 8192.
        Assert.Equal(8192, fields["Long"].Length);
        // A document type declaration is rejected, so external entities are never loaded.
        Assert.Throws<System.Xml.XmlException>(() => SysmonEvents.Fields("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///etc/passwd'>]><Event>&e;</Event>"));

        Assert.Equal(new LogonFailure(T0, "-", 3, "ann"), LogonFailureEvents.FromFields(T0, fields));
        Assert.Equal(new LogonSuccess(T0, null, @"CORP\ann"), LogonSuccessEvents.FromFields(T0, fields));

        var access = WindowsDecoys.FromFields(T0, F(("ObjectName", @"C:\Decoys\pass.txt"), ("AccessMask", "0x10002"),
            ("ProcessId", "0x1a4"), ("ProcessName", "-"), ("SubjectUserName", "ann"), ("SubjectDomainName", "-")));
        // ProcessId 0x1a4 reads as 420, a "-" process name becomes empty, a "-" domain leaves the
        // bare user, and mask 0x10002 counts as a change.
        Assert.Equal((@"C:\Decoys\pass.txt", "", "ann", 420L, true), (access.Path, access.Program, access.User, access.ProcessId, access.Changed));
        Assert.False(WindowsDecoys.FromFields(T0, F(("AccessMask", "0x1"))).Changed);

        var share = F(("ShareName", @"\\*\Decoy"), ("IpAddress", "192.0.2.9"), ("SubjectUserName", "ann"), ("SubjectDomainName", "CORP"));
        // The share path \\*\Decoy matches the name "decoy" despite its case.
        Assert.Equal((7L, T0, "192.0.2.9", @"CORP\ann"), WindowsDecoys.ShareAccess(7, T0, share, "decoy")!.Value);
        Assert.Null(WindowsDecoys.ShareAccess(7, T0, share, "other"));
        // An address of "-" is reported as null.
        Assert.Null(WindowsDecoys.ShareAccess(7, T0, new Dictionary<string, string>(share) { ["IpAddress"] = "-" }, "decoy")!.Value.SourceAddress);
    }

    [Fact]
    public void EventCatalogFindsQueriesAndReports()
    {
        // Event 7045 is in the System catalog, not Security; channel names match in any case.
        Assert.Null(WindowsEventCatalog.Find("Security", 7045));
        var rule = WindowsEventCatalog.Find("security", 4720)!;

        // The query lists the channel's events and asks only for records after the given id.
        Assert.Equal("*[System[(EventID=7045 or EventID=7040 or (Provider[@Name='Microsoft-Windows-Eventlog'] and EventID=104)) and EventRecordID > 10]]",
            WindowsEventCatalog.Query("System", 10));
        // An Application query with record id 0 throws ArgumentException.
        Assert.Throws<ArgumentException>(() => WindowsEventCatalog.Query("Application", 0));

        var detection = WindowsEventCatalog.ToDetection(rule, 42, T0);
        Assert.Equal(("host.account_change", Severity.Medium, Detection.FormatTimestamp(T0)), (detection.Category, detection.Severity, detection.ObservedAt));
        Assert.Equal(new object[] { "T1136.001", 42L }, new[] { detection.Evidence["mitre_technique"], detection.Evidence["record_id"] });
        Assert.StartsWith("Windows Security event 4720", detection.Summary);
    }

    [Fact]
    public void PersistenceBaselineReportsWhatTheScannerAddsOrChanges()
    {
        var baseline = new PersistenceBaseline(Directory.CreateTempSubdirectory().FullName);
        // Each entry's hash is the image's string hash, so changing the image changes the entry.
        PersistenceEntry Service(string name, string image, bool vendor = false) => new("service", name, image, image.GetHashCode().ToString(), vendor);
        // The first scan only builds the baseline and reports nothing; "_scanned" records that
        // appinit was scanned even with nothing found.
        var first = new List<PersistenceEntry> { Service("Spooler", @"%SystemRoot%\System32\spoolsv.exe", true), new("_scanned", "appinit", "", "1", false) };
        Assert.Empty(baseline.Update(first, T0));

        var second = new List<PersistenceEntry>(first)
        {
            Service("Updater", @"C:\Users\Public\u.exe"),
            new("task", @"\Evil", "x.exe", "1", false),          // a task in a place no earlier scan held
            new("appinit", @"HKLM\x\AppInit_DLLs", "a.dll", "1", false),
        };
        second[0] = Service("Spooler", @"C:\Temp\spoolsv.exe");
        var found = baseline.Update(second, T0.AddHours(1));

        // Three detections come from four changes: appinit new, Spooler changed, Updater new. The
        // task is in a kind no earlier scan covered and reports nothing.
        Assert.Equal(new[] { PersistenceBaseline.NewCategory, PersistenceBaseline.ChangedCategory, PersistenceBaseline.NewCategory },
            found.Select(detection => detection.Category));
        // The AppInit entry is reported at High with technique T1546.010.
        Assert.Equal((Severity.High, (object)"T1546.010"), (found[0].Severity, found[0].Evidence["mitre_technique"]));
        Assert.Contains(@"Before, it ran: %SystemRoot%\System32\spoolsv.exe", found[1].Summary);

        // A UTF-16 task file with a byte order mark; the command and its arguments are joined by
        // one space.
        var task = System.Text.Encoding.Unicode.GetBytes("\uFEFF<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions><Exec><Command>C:\\x.exe</Command><Arguments>-q</Arguments></Exec></Actions></Task>");
        Assert.Equal(@"C:\x.exe -q", WindowsPersistence.TaskCommand(task));
    }
}

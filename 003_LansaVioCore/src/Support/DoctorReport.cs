namespace LansaVio.Core.Support;

using System.Globalization;
using System.Text;

/// <summary>Doctor checks are one object in two shapes: the human lines an operator reads, and the object a script tests.</summary>
public enum DoctorStatus { Pass, Warn, Fail, Skip }

/// <summary>One check.</summary>
public sealed record DoctorCheck(string Id, DoctorStatus Status, string Message, string? Fix)
{
    public static string Wire(DoctorStatus status) => status switch
    {
        DoctorStatus.Pass => "PASS",
        DoctorStatus.Warn => "WARN",
        DoctorStatus.Fail => "FAIL",
        DoctorStatus.Skip => "SKIP",
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    public string ToLine()
    {
        // Ids up to 18 characters line the messages up in one column; a longer id pushes its
        // message right.
        string paddedId = Id.PadRight(18);
        // The fix is shown only for warnings and failures; a fix on a pass or skip stays in the
        // JSON alone.
        return Wire(Status) + "  " + paddedId + " " + Message + (Fix is not null && Fix.Length > 0 && Status is DoctorStatus.Warn or DoctorStatus.Fail ? " Fix: " + Fix : "");
    }
}

/// <summary>The report. It holds checks in the order they were made: the order is the report.</summary>
public sealed class DoctorReport
{
    /// <summary>
    /// Scripts key on this value, so any change to the JSON shape needs a new schema name.
    /// </summary>
    public const string Schema = "lansavio.doctor.v1";

    private readonly List<DoctorCheck> checks = [];

    public DoctorReport(string product, string version, DateTimeOffset now)
    {
        Product = product;
        Version = version;
        Now = now;
    }

    public string Product { get; }

    public string Version { get; }

    public DateTimeOffset Now { get; }

    public IReadOnlyList<DoctorCheck> Checks => checks;

    /// <summary>Zero when nothing failed; 1 otherwise. A warning is not a failure, so a healthy install with one warning stays a success, which automation reads by the code and not by scraping the lines.</summary>
    public int ExitCode => checks.Any(check => check.Status == DoctorStatus.Fail) ? 1 : 0;

    public DoctorCheck Add(string id, DoctorStatus status, string message, string? fix = null)
    {
        // Empty ids and messages are rejected so that every text line and JSON entry has both.
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(message);
        var check = new DoctorCheck(id, status, message, fix);
        checks.Add(check);
        return check;
    }

    /// <summary>Outside text brought into the report, for example an error a build script returned. Redacted first, then cut to 300 characters.</summary>
    public static string Outside(string? text)
    {
        // Redaction runs before the cut, so a secret that straddles character 300 is still matched
        // whole. Line breaks become spaces to keep each check on one text line.
        string bounded = SecretRedactor.RedactShapes(text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A 350-character error becomes its first 300 characters plus "...", 303 in all.
        return bounded.Length <= 300 ? bounded : bounded[..300] + "...";
    }

    public void Pass(string id, string message) => Add(id, DoctorStatus.Pass, message);

    public void Warn(string id, string message, string fix) => Add(id, DoctorStatus.Warn, message, fix);

    public void Fail(string id, string message, string fix) => Add(id, DoctorStatus.Fail, message, fix);

    public void Skip(string id, string message) => Add(id, DoctorStatus.Skip, message);

    /// <summary>
    /// The same id may be added more than once; the last one added wins.
    /// </summary>
    public DoctorCheck? Find(string id) => checks.LastOrDefault(check => check.Id == id);

    public int Count(DoctorStatus status) => checks.Count(check => check.Status == status);

    /// <summary>A header line, the lines in report order, then the summary line, which tells the operator what to do when anything failed.</summary>
    public string ToText()
    {
        var text = new StringBuilder();
        // The header always shows UTC, whatever offset the report was given.
        text.Append(Product).Append(' ').Append(Version).Append(" doctor, ").Append(Now.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var check in checks)
        {
            text.Append(check.ToLine()).Append('\n');
        }

        text.Append(Count(DoctorStatus.Pass).ToString(CultureInfo.InvariantCulture)).Append(" passed, ")
            .Append(Count(DoctorStatus.Warn).ToString(CultureInfo.InvariantCulture)).Append(" warnings, ")
            .Append(Count(DoctorStatus.Fail).ToString(CultureInfo.InvariantCulture)).Append(" failed, ")
            .Append(Count(DoctorStatus.Skip).ToString(CultureInfo.InvariantCulture)).Append(" skipped")
            .Append(ExitCode == 0 ? "\n" : ". Fix the FAIL lines first.\n");
        return text.ToString();
    }

    /// <summary>The JSON report, with keys sorted.</summary>
    public IReadOnlyDictionary<string, object?> ToJson() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["schema"] = Schema,
        ["product"] = Product,
        ["version"] = Version,
        ["utc"] = SupportFacts.Iso(Now),
        // `ok` and `exit_code` always agree: `ok` says nothing more than knowing `exit_code` is zero.
        ["ok"] = ExitCode == 0,
        ["exit_code"] = ExitCode,
        ["summary"] = new SortedDictionary<string, int>(StringComparer.Ordinal)
        {
            ["pass"] = Count(DoctorStatus.Pass),
            ["warn"] = Count(DoctorStatus.Warn),
            ["fail"] = Count(DoctorStatus.Fail),
            ["skip"] = Count(DoctorStatus.Skip),
        },
        ["checks"] = checks.Select(check => new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = check.Id,
            ["status"] = DoctorCheck.Wire(check.Status),
            ["message"] = check.Message,
            ["fix"] = check.Fix,
        }).ToList(),
    };

    /// <summary>"expires in 593 days (2028-12-31)" or "expired 7 days ago (2026-06-04)": one line shape for the signing key and a configured licence.</summary>
    public static string DaysLeft(DateTimeOffset notAfter, DateTimeOffset now)
    {
        int days = (int)Math.Floor((notAfter - now).TotalDays);
        string date = notAfter.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The expired branch counts whole days since expiry, so expiry 7.9 days ago reads "expired
        // 7 days ago". A notAfter exactly equal to now counts as expired, 0 days ago.
        return notAfter <= now
            ? "expired " + Math.Max(0, (int)Math.Floor((now - notAfter).TotalDays)).ToString(CultureInfo.InvariantCulture) + " days ago (" + date + ")"
            : "expires in " + days.ToString(CultureInfo.InvariantCulture) + " days (" + date + ")";
    }

    /// <summary>Amounts a person reads: whole MiB below one GiB, otherwise GiB with one fraction digit, no exponent form.</summary>
    public static string Bytes(long bytes) =>
        bytes < 1024L * 1024 * 1024 ? (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MiB" :
            (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GiB";
}

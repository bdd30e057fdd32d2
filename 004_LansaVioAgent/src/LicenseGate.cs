using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LansaVio.Core.Licensing;
using LansaVio.Core.Model;

namespace LansaVio.Agent;

/// <summary>Whether this agent is licensed and what its licence allows. A vendor key is compiled in: only
/// where one is, is the licence enforced.</summary>
public sealed class LicenseGate
{
    /// <summary>
    /// True on the LansaVio LITE product, false on the full product. Every LITE binary is built with the
    /// define and every full one without, so one licence file means the same on both and the two are told
    /// apart by what they are built to be, not by a licence's own say-so.
    /// </summary>
#if LANSAVIO_LITE
    public static readonly bool Lite = true;
#else
    public static readonly bool Lite = false;
#endif

    private static readonly TimeSpan Recheck = TimeSpan.FromHours(1);
    private readonly IReadOnlyList<string> paths;
    private readonly Func<DateTimeOffset, LicenseStatus> verify;
    private DateTimeOffset? checkedAt;
    private string stamps = "";

    public LicenseGate(string path) : this(path, null) { }

    /// <summary>
    /// The LansaVio Server copy of the licence is a second place to look, for a collector with no saved
    /// file of its own.
    /// </summary>
    public LicenseGate(string path, string? serverCopy) : this(path, serverCopy,
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n") { }

    /// <summary>Trusts the named key; an empty key leaves the licence unenforced.</summary>
    public LicenseGate(string path, string? serverCopy, string publicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        paths = serverCopy is null ? new[] { path } : new[] { path, serverCopy };
        Enforced = publicKeyPem.Length > 0;
        InUse = path;
        verify = now =>
        {
            var (file, status) = LicenseFiles.Best(paths, publicKeyPem, now);
            InUse = file;
            return status;
        };
        Current = new LicenseStatus(LicenseState.Missing, null, "not checked yet");
    }

    public LicenseGate(string path, bool enforced, Func<DateTimeOffset, LicenseStatus> verify)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(verify);
        paths = new[] { path };
        InUse = path;
        Enforced = enforced;
        this.verify = verify;
        Current = new LicenseStatus(LicenseState.Missing, null, "not checked yet");
    }

    /// <summary>False on a development build, where every feature is permitted and nothing is looked for.</summary>
    public bool Enforced { get; }

    /// <summary>The status as last checked; read this from the sensor loop without touching the disk.</summary>
    public LicenseStatus Current { get; private set; }

    /// <summary>The licence file read for the answer given, which need not be the first one listed.</summary>
    public string InUse { get; private set; }

    /// <summary>Re-reads the licence on a timer, and straight away when a file has been replaced. Returns true
    /// when the answer changed, so the loop can choose to refresh its uploadable report.</summary>
    public bool Refresh(DateTimeOffset now)
    {
        if (!Enforced)
            return false;
        var stamps = Stamps();
        if (checkedAt is { } checkedAtTime && now - checkedAtTime < Recheck && now >= checkedAtTime
            && string.Equals(stamps, this.stamps, StringComparison.Ordinal))
            return false;
        checkedAt = now;
        this.stamps = stamps;
        var before = Current;
        Current = verify(now);
        return Current.State != before.State
            || !string.Equals(Current.License?.Id, before.License?.Id, StringComparison.Ordinal);
    }

    public bool Allows(string feature) => !Lite && (!Enforced || Current.Allows(feature));

    /// <summary>
    /// Whether the product will monitor at all. When licensed, that means the licence is usable: an expired or
    /// unbound one stops the alerting, and so does a LITE licence on the full product.
    /// </summary>
    public bool Monitors => !Enforced || Current.Usable && !LiteLicenceOnFullProduct(Lite, Current);

    /// <summary>Whether a LITE licence is installed on the full product.</summary>
    public static bool LiteLicenceOnFullProduct(bool liteBuild, LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        return !liteBuild && status.License is { } licence
            && string.Equals(licence.Edition, "lite", StringComparison.Ordinal);
    }

    public IReadOnlyDictionary<string, object?> Status()
    {
        var body = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enforced"] = Enforced,
            ["file"] = InUse,
            ["monitoring"] = Monitors,
        };
        if (Lite)
            body["edition_note"] = "LansaVio LITE: monitoring and alerts on this PC; blocking, the LansaVio Server and " +
                "text or webhook alerts are in the full product";
        if (!Enforced)
        {
            body["state"] = "development";
            body["detail"] = "development build: no vendor key, every feature allowed";
            return body;
        }
        foreach (var pair in Current.StatusFields())
            body[pair.Key] = pair.Value;
        body["edition_name"] = Current.License is { } licence ? LicenseEditions.DisplayName(licence.Edition) : null;
        if (!Monitors)
            body["required"] = Lite
                ? "LansaVio LITE needs its licence to record and alert. Buy it at https://vendor.example/#buy and install the file you receive."
                : LiteLicenceOnFullProduct(Lite, Current) && Current.Usable
                    ? "This is a LansaVio LITE licence. It works with LansaVio LITE only: install LansaVio LITE, or buy a Standard or " +
                      "Professional licence at https://vendor.example/#buy for this product."
                    : "LansaVio needs a licence to record and alert. Buy one at " +
                      "https://vendor.example/#buy or ask contact@vendor.example for an evaluation licence.";
        return body;
    }

    private string Stamps() => string.Join('|', paths.Select(file =>
    {
        try
        {
            var info = new FileInfo(file);
            return info.Exists
                ? info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "-";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "?";
        }
    }));
}

public sealed record LocalFinding(
    DateTimeOffset LoggedUtc,
    string ObservedAt,
    Severity Severity,
    string Category,
    string Summary,
    string Id,
    IReadOnlyDictionary<string, object> Evidence)
{
    public SortedDictionary<string, object?> ToPublic()
        => new(StringComparer.Ordinal)
        {
            ["utc"] = LoggedUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["observed_at"] = ObservedAt,
            ["severity"] = SeverityNames.ToWire(Severity),
            ["category"] = Category,
            ["summary"] = Summary,
        };

    public SortedDictionary<string, object?> ToRecord(string sensorId)
    {
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["logged_utc"] = LoggedUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["observed_at"] = ObservedAt,
            ["severity"] = SeverityNames.ToWire(Severity),
            ["category"] = Category,
            ["summary"] = Summary,
            ["id"] = Id,
            ["sensor_id"] = sensorId,
            ["evidence"] = new SortedDictionary<string, object?>(
                Evidence.ToDictionary(pair => pair.Key, pair => (object?)pair.Value, StringComparer.Ordinal), StringComparer.Ordinal),
        };
    }
}

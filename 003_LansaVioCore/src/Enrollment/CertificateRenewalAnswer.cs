namespace LansaVio.Core.Enrollment;

/// <summary>
/// The answer to a certificate renewal request: the HTTP status, the JSON body and how long the
/// client should wait before it tries again.
/// </summary>
public sealed record CertificateRenewalAnswer(int Status, object Body, TimeSpan? RetryAfter = null)
{
    /// <summary>An answer with the given status, carrying a reason in {"error":...}.</summary>
    public static CertificateRenewalAnswer Refused(int status, string error, TimeSpan? retryAfter = null) =>
        new(status, new SortedDictionary<string, object>(StringComparer.Ordinal) { ["error"] = error }, retryAfter);
}

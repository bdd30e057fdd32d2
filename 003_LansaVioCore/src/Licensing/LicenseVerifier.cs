using System.Security.Cryptography;

namespace LansaVio.Core.Licensing;

/// <summary>Outcome of one license file review.</summary>
public enum LicenseState { Valid, Grace, Expired, Invalid, Missing }

/// <summary>Outcome of reviewing the installed package's separate offline
/// license.</summary>
public enum LicenseAdoption { NotOffered, Saved, NotNewer, Refused }

/// <summary>
/// The verdict on a licence file against a vendor key: the signature first, then the revocation list, then the
/// dates. Only a file signed by the private half of <c>publicKeyPem</c> ever yields a licence.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>How long a licence keeps working after it expires, so a renewal that is late by days does not stop
    /// a running host.</summary>
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromDays(14);

    /// <summary>Reviews the licence file at <paramref name="path"/>; a file that is not there is
    /// <see cref="LicenseState.Missing"/>.</summary>
    public static LicenseStatus Verify(string path, string publicKeyPem, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(path);
        byte[] content;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return new LicenseStatus(LicenseState.Missing, null, "no licence file at " + path);
            // The size is checked before the read, so an oversized file is never loaded.
            if (file.Length > LicenseFormat.MaxFileBytes)
                return new LicenseStatus(LicenseState.Invalid, null, "the licence file is larger than 16 KiB");
            content = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LicenseStatus(LicenseState.Invalid, null, $"the licence file cannot be read ({ex.GetType().Name})");
        }
        return VerifyContent(content, publicKeyPem, now);
    }

    /// <summary>
    /// Reviews licence file content. A file that does not parse, is not signed by the vendor key or is revoked is
    /// <see cref="LicenseState.Invalid"/> and carries no licence; a signed one is valid until it expires, then in
    /// its grace period for <paramref name="grace"/> (<see cref="DefaultGrace"/> when not given), then expired.
    /// </summary>
    public static LicenseStatus VerifyContent(ReadOnlyMemory<byte> content, string publicKeyPem, DateTimeOffset now, TimeSpan? grace = null)
    {
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        using var key = LicenseKeys.ImportPublic(publicKeyPem, out var keyProblem);
        if (key is null)
            return new LicenseStatus(LicenseState.Invalid, null, keyProblem);
        if (!LicenseFormat.TryRead(content, out var parsed, out var problem))
            return new LicenseStatus(LicenseState.Invalid, null, problem);
        // The signature covers the canonical form, so the layout of the file does not matter but every field does.
        if (!key.VerifyData(parsed!.SignedBytes, parsed.Signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return new LicenseStatus(LicenseState.Invalid, null, "the signature does not match the vendor key");
        var license = parsed.License;
        if (LicenseRevocations.IsRevoked(license.Id))
            return new LicenseStatus(LicenseState.Invalid, null, $"licence {license.Id} has been revoked by the vendor");
        var expires = LicenseFormat.FormatTime(license.Expires);
        if (now < license.Expires)
            return new LicenseStatus(LicenseState.Valid, license, "valid until " + expires);
        var graceEnds = license.Expires + (grace ?? DefaultGrace);
        if (now < graceEnds)
            return new LicenseStatus(LicenseState.Grace, license,
                $"expired on {expires} and is in its grace period until {LicenseFormat.FormatTime(graceEnds)}");
        return new LicenseStatus(LicenseState.Expired, license, "expired on " + expires);
    }
}

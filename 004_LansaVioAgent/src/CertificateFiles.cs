using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LansaVio.Core.Enrollment;

namespace LansaVio.Agent;

/// <summary>
/// The sensor's certificate and key files, replaced as a pair. The new pair is written beside the old one first, a marker
/// then says it is whole, and only after that are the two moved over the old files. A swap cut short by a crash is finished
/// by <see cref="Recover"/> when the marker is there, and dropped when it is not, so the files never hold a certificate for
/// one key and the other key.
/// </summary>
public static class CertificateFiles
{
    /// <summary>The suffix of a new file waiting to replace its old one.</summary>
    internal const string NewSuffix = ".new";

    /// <summary>The suffix of the marker, beside the certificate, that says the new pair is whole.</summary>
    internal const string SwapSuffix = ".swap";

    /// <summary>Replace the pair with the given certificate and key, as one.</summary>
    public static void Commit(string certificatePath, string keyPath, string certificatePem, string privateKeyPem)
    {
        ArgumentException.ThrowIfNullOrEmpty(certificatePath);
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        ArgumentException.ThrowIfNullOrEmpty(certificatePem);
        ArgumentException.ThrowIfNullOrEmpty(privateKeyPem);
        PrivateFiles.WriteAtomic(keyPath + NewSuffix, Encoding.ASCII.GetBytes(privateKeyPem));
        PrivateFiles.WriteAtomic(certificatePath + NewSuffix, Encoding.ASCII.GetBytes(certificatePem));
        // From the marker on, a recovery completes the swap instead of dropping it.
        PrivateFiles.WriteAtomic(certificatePath + SwapSuffix, []);
        Finish(certificatePath, keyPath);
    }

    /// <summary>
    /// Settle a swap that was interrupted: <see cref="CertificateSwapRecovery.Completed"/> when the new pair was whole and is
    /// now in place, <see cref="CertificateSwapRecovery.Abandoned"/> when it was not and the old pair stays,
    /// <see cref="CertificateSwapRecovery.None"/> when there was nothing to settle.
    /// </summary>
    public static CertificateSwapRecovery Recover(string certificateFile, string keyFile)
    {
        ArgumentException.ThrowIfNullOrEmpty(certificateFile);
        ArgumentException.ThrowIfNullOrEmpty(keyFile);
        if (File.Exists(certificateFile + SwapSuffix))
        {
            Finish(certificateFile, keyFile);
            return CertificateSwapRecovery.Completed;
        }

        var abandoned = false;
        foreach (var leftover in new[] { certificateFile + NewSuffix, keyFile + NewSuffix })
        {
            if (File.Exists(leftover))
            {
                File.Delete(leftover);
                abandoned = true;
            }
        }

        return abandoned ? CertificateSwapRecovery.Abandoned : CertificateSwapRecovery.None;
    }

    /// <summary>True when the certificate in the one file is for the private key in the other.</summary>
    public static bool Matches(string certificatePath, string keyPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(certificatePath);
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath));
            var keyPem = File.ReadAllText(keyPath);
            using AsymmetricAlgorithm key = certificate.GetKeyAlgorithm() == "1.2.840.10045.2.1" ? ECDsa.Create() : RSA.Create();
            key.ImportFromPem(keyPem);
            // The whole SubjectPublicKeyInfo is compared: algorithm, parameters and key at once.
            return certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan()
                .SequenceEqual(key.ExportSubjectPublicKeyInfo());
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or IOException
                                              or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Move whatever new file is still waiting over its old one, key first, then drop the marker.</summary>
    private static void Finish(string certificatePath, string keyPath)
    {
        if (File.Exists(keyPath + NewSuffix))
        {
            File.Move(keyPath + NewSuffix, keyPath, overwrite: true);
        }

        // The certificate moves last, so a reader that watches the certificate file sees it change only once the key
        // beside it is the new one.
        if (File.Exists(certificatePath + NewSuffix))
        {
            File.Move(certificatePath + NewSuffix, certificatePath, overwrite: true);
        }

        File.Delete(certificatePath + SwapSuffix);
    }
}

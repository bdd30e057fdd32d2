using System.Security.Cryptography;

namespace LansaVio.Core.Licensing;

/// <summary>
/// The vendor's public key, and the rules for holding one. The private half is never on this machine: a licence is
/// checked against the public half alone, and a host that can check a licence has nothing in it that could mint
/// one. The key ships as PEM text (not a file), so it is compiled straight into the binary.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// The key the vendor's private half pairs with, or empty when this build was made without one. An empty key is
    /// a state a build may ship in; <see cref="ImportPublic"/> reports it with <see cref="NoVendorKeyDetail"/>.
    ///
    /// The fingerprint an operator compares against the one printed at key generation is
    /// Fingerprint(VendorPublicKeyPem).
    /// </summary>
    public const string VendorPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+
JpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==
-----END PUBLIC KEY-----

""";

    /// <summary>
    /// The problem reported for an empty key, as opposed to one that could not be read.
    /// </summary>
    public const string NoVendorKeyDetail = "this build has no vendor key";

    // The exact prefix of any P-256 (prime256v1) SubjectPublicKeyInfo: the ECDsa algorithm identifier (OID
    // 1.2.840.10045.2.1) with the namedCurve parameter of OID 1.2.840.10045.3.1.7, and then the BIT STRING wrapper
    // around the uncompressed point. The canonical prefix, so a P-384 or an Ed25519 key of the same length is
    // refused rather than recognised as something else.
    private static readonly byte[] P256SpkiPrefix =
        Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D030107034200");

    /// <summary>
    /// 91 is the 26-byte prefix above plus the 65-byte uncompressed point (0x04, then X and Y of 32
    /// bytes each).
    /// </summary>
    private const int P256SpkiLength = 91;

    /// <summary>
    /// The key's fingerprint as shown to an operator: the lower-case hex SHA-256 of the key's DER-encoded
    /// SubjectPublicKeyInfo, as "sha256:" followed by 64 characters. Hashing the encoded key (never the PEM text)
    /// makes the fingerprint independent of how the PEM is laid out, so the operator can compare it against the
    /// value that was printed at key generation.
    /// </summary>
    public static string Fingerprint(string publicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(publicKeyPem);

        // The key goes through the same import rules as verification, so no fingerprint is ever
        // shown for text that could not be used to check a licence.
        var ecdsa = ImportPublic(publicKeyPem, out var problem) ?? throw new ArgumentException(problem, nameof(publicKeyPem));
        using (ecdsa)
        {
            // The SubjectPublicKeyInfo is exported again from the imported key, not taken from the
            // PEM's base64, so any layout of the same key hashes alike.
            var spki = ecdsa.ExportSubjectPublicKeyInfo();
            return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(spki));
        }
    }

    /// <summary>
    /// The public half of <paramref name="publicKeyPem"/>, or null with the reason on <paramref name="problem"/> when
    /// the key cannot be used for this product: not PEM, not a P-256 key, or a private half handed over instead.
    /// An empty key returns null with <see cref="NoVendorKeyDetail"/>.
    /// </summary>
    public static ECDsa? ImportPublic(string publicKeyPem, out string problem)
    {
        // Whitespace-only text counts as no key at all, not as malformed text.
        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            problem = NoVendorKeyDetail;
            return null;
        }

        // TryFind takes the first PEM block anywhere in the text; text before it is ignored.
        if (!PemEncoding.TryFind(publicKeyPem.AsSpan(), out var fields))
        {
            problem = "the vendor key is not PEM text";
            return null;
        }

        // Refuse a private key or a certificate outright: an operator pointing this at the wrong file must be
        // told so, never have their file read as a P-256 key.
        if (publicKeyPem.AsSpan()[fields.Label].SequenceEqual("PUBLIC KEY".AsSpan()) is false)
        {
            problem = "the vendor key must be a PEM public key (BEGIN PUBLIC KEY)";
            return null;
        }

        // One block per key: text holding two blocks is refused rather than guessing which one was meant.
        if (PemEncoding.TryFind(publicKeyPem.AsSpan(fields.Location.End.Value..), out _))
        {
            problem = "the vendor key text holds more than one PEM block";
            return null;
        }

        var spki = new byte[fields.DecodedDataLength];
        // Length and prefix are compared on the raw bytes before the key is imported, so a key on
        // another curve never reaches ImportSubjectPublicKeyInfo.
        if (!Convert.TryFromBase64Chars(publicKeyPem.AsSpan()[fields.Base64Data], spki, out var written)
            || written != spki.Length
            || spki.Length != P256SpkiLength
            || !spki.AsSpan().StartsWith(P256SpkiPrefix))
        {
            problem = "the vendor key is not a P-256 public key";
            return null;
        }

        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var read);
            // Bytes left over after the key structure make the key unusable, just as a malformed
            // one does.
            if (read != spki.Length)
            {
                throw new CryptographicException("trailing data");
            }
        }
        catch (CryptographicException)
        {
            // The ECDsa is disposed on every failure; on success ownership passes to the caller,
            // who must dispose it.
            ecdsa.Dispose();
            problem = "the vendor key is not a P-256 public key";
            return null;
        }

        problem = string.Empty;
        return ecdsa;
    }
}

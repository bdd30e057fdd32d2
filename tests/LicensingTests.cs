/*
 * Checks that licence documents are refused unless signed by the vendor key. A licence is signed
 * with a freshly generated P-256 key. The verifier, run at a fixed instant, must mark the
 * unsigned, foreign-signed and malformed-field variants Invalid, with an exact detail, no parsed
 * licence and Usable false.
 */
using System.Security.Cryptography;
using System.Text;
using LansaVio.Core.Licensing;

namespace LansaVio.Tests;

public sealed class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    private static LicenseStatus Verify(string text, string key) =>
        LicenseVerifier.VerifyContent(Encoding.UTF8.GetBytes(text), key, Now);

    [Fact]
    public void LicencesNotSignedByTheVendorKeyAreRefused()
    {
        var license = new License(new string('a', 32), "Example Ltd", LicenseEditions.Professional, 5, [LicenseFeatures.Response],
            new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers LicenseFormat.SigningBytes in the fixed-length IEEE P1363 layout,
        // so it has the right shape and fails only because the key differs.
        var signature = other.SignData(LicenseFormat.SigningBytes(license), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var foreign = Encoding.UTF8.GetString(LicenseFormat.Document(license, signature));
        var vendor = LicenseKeys.VendorPublicKeyPem;

        var cases = new (string Text, string Detail)[]
        {
            (Encoding.UTF8.GetString(LicenseFormat.Document(license, [])), "the field \"signature\" is missing"),
            (foreign, "the signature does not match the vendor key"),
            (foreign.Replace("\"hosts\": 5", "\"hosts\": 5e2"), "the field \"hosts\" must be a whole number from 1 to 1000000"),
            (foreign.Replace("\"customer\"", "\"owner\""), "the licence has an unknown field \"owner\""),
        };
        foreach (var (text, detail) in cases)
        {
            // Every case runs against the real vendor public key.
            var status = Verify(text, vendor);
            Assert.Equal((LicenseState.Invalid, null, detail), (status.State, status.License, status.Detail));
            Assert.False(status.Usable);
        }
        // Without a vendor key nothing verifies either.
        Assert.Equal(LicenseKeys.NoVendorKeyDetail, Verify(foreign, "").Detail);
    }
}

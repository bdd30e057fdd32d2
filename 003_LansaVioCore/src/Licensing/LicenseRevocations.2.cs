using System.Security.Cryptography;
using System.Text.Json;

namespace LansaVio.Core.Licensing;

public static partial class LicenseRevocations
{
    /// <summary>
    /// Puts a revocation file in force when it is what <see cref="Document"/> writes, signed by the vendor key over
    /// <see cref="SigningBytes"/>, and not older than the list already in force. Anything else changes nothing and
    /// returns false.
    /// </summary>
    private static bool TryAccept(byte[] body, string publicKeyPem)
    {
        if (body.Length > MaxBytes)
            return false;
        using var key = LicenseKeys.ImportPublic(publicKeyPem, out _);
        if (key is null)
            return false;
        DateTimeOffset issuedAt;
        var signature = new byte[LicenseFormat.SignatureLength];
        var ids = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("issued", out var issuedElement) || issuedElement.ValueKind != JsonValueKind.String
                || !LicenseFormat.TryParseTime(issuedElement.GetString()!, out issuedAt)
                || !root.TryGetProperty("revoked", out var revokedElement) || revokedElement.ValueKind != JsonValueKind.Array
                || !root.TryGetProperty("signature", out var signatureElement) || signatureElement.ValueKind != JsonValueKind.String
                || !Convert.TryFromBase64String(signatureElement.GetString()!, signature, out var written)
                || written != LicenseFormat.SignatureLength)
                return false;
            foreach (var element in revokedElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String)
                    return false;
                ids.Add(element.GetString()!.ToLowerInvariant());
            }
        }
        catch (JsonException)
        {
            return false;
        }
        if (!key.VerifyData(SigningBytes(issuedAt, ids), signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return false;
        lock (Gate)
        {
            // An older list replayed after a newer one is not the current one.
            if (issuedAt < issued)
                return false;
            revoked = new HashSet<string>(ids, StringComparer.Ordinal);
            issued = issuedAt;
        }
        return true;
    }
}

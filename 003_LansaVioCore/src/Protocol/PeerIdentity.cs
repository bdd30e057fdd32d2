/*
 * Extracts a peer's sensor identity from its X.509 certificate. UriSans decodes every
 * subjectAltName extension with a DER reader and collects the URI general names.
 * SensorIdFromUriSans then requires exactly one URI with the LansaVio sensor prefix and passes its
 * suffix through CorrelationConstants.SafeSensorId. A missing subjectAltName, malformed DER, and a
 * missing, repeated or rejected sensor URI all surface as PeerIdentityException.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace LansaVio.Core.Protocol;

public static class PeerIdentity
{
    private const string SubjectAlternativeNameOid = "2.5.29.17";
    private const int UriGeneralNameTag = 6;

    public static string SensorIdFromCertificate(X509Certificate2 certificate) =>
        SensorIdFromUriSans(UriSans(certificate));

    public static IReadOnlyList<string> UriSans(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Stays null until a subjectAltName extension is seen. An extension with no URI entries
        // returns an empty list, which then fails in SensorIdFromUriSans.
        List<string>? uriSans = null;
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value != SubjectAlternativeNameOid)
            {
                continue;
            }

            uriSans ??= [];
            try
            {
                var outer = new AsnReader(extension.RawData, AsnEncodingRules.DER);
                var names = outer.ReadSequence();
                while (names.HasData)
                {
                    var tag = names.PeekTag();
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == UriGeneralNameTag)
                    {
                        // Passing the peeked tag lets the reader accept the implicit [6] tag while
                        // decoding the content as IA5String.
                        uriSans.Add(names.ReadCharacterString(UniversalTagNumber.IA5String, tag));
                    }
                    else
                    {
                        // X.509 GeneralName is a choice.  OtherName and X.400
                        // forms are context-specific 0 and 3, so this skip
                        // does not inspect untrusted attacker-chosen content.
                        names.ReadEncodedValue();
                    }
                }
            }
            catch (AsnContentException ex)
            {
                throw new PeerIdentityException("peer certificate subjectAltName is malformed", ex);
            }
        }

        if (uriSans is null)
        {
            throw new PeerIdentityException("peer certificate has no URI subjectAltName");
        }
        return uriSans;
    }

    public static string SensorIdFromUriSans(IEnumerable<string> uriSans)
    {
        ArgumentNullException.ThrowIfNull(uriSans);

        var ids = new List<string>();
        foreach (var uri in uriSans)
        {
            const string prefix = "urn:lansavio:sensor:";
            if (uri.StartsWith(prefix, StringComparison.Ordinal))
            {
                ids.Add(uri[prefix.Length..]);
            }
        }

        // Zero matches and two or more, even two identical ones, are all rejected.
        if (ids.Count != 1)
        {
            throw new PeerIdentityException("peer certificate must contain exactly one LansaVio sensor URI SAN");
        }

        try
        {
            // SafeSensorId's ArgumentException is rewrapped so callers see only
            // PeerIdentityException.
            return CorrelationConstants.SafeSensorId(ids[0]);
        }
        catch (ArgumentException ex)
        {
            throw new PeerIdentityException("peer certificate has an invalid sensor URI SAN", ex);
        }
    }
}

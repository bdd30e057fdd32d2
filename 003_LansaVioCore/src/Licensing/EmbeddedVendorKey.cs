namespace LansaVio.Core.Licensing;

/// <summary>The public half of the vendor key that license files are verified against.</summary>
internal static class EmbeddedVendorKey
{
    /// <summary>
    /// License signatures are checked against this key; replacing it invalidates every existing
    /// license file.
    /// </summary>
    internal const string Pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n";
}

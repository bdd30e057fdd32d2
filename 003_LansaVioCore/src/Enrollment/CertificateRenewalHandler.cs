using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace LansaVio.Core.Enrollment;

/// <summary>Handles a certificate renewal request from an authenticated client.</summary>
public delegate CertificateRenewalAnswer CertificateRenewalHandler(
    X509Certificate2 clientCertificate, byte[] body, string clientAddress);

/// <summary>
/// Result of resuming an interrupted certificate swap at startup.
/// </summary>
public enum CertificateSwapRecovery { None, Completed, Abandoned }

namespace LansaVio.Core.Enrollment;

/// <summary>A certificate the server renewed, and the peer that signed it.</summary>
public sealed record RenewedCertificate(string CertificatePem, DateTimeOffset Expires, string PeerUrl, string PeerId)
{
    public string? License { get; init; }
}

/// <summary>A public threat list relayed by the server; a null text means not modified.</summary>
public sealed record RelayedList(string Name, string Tier, string Version, DateTimeOffset FetchedUtc, string? Text);

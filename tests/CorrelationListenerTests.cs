/*
 * Checks the mutual-TLS correlation path end to end over loopback. A throwaway ECDSA CA issues
 * certificates for sensors a and b. A CorrelationListener for b serves on a free port, and a
 * CorrelationPublisher and a ThreatListPushClient for a connect to it. Both listener callbacks
 * append to one list, so its order shows the envelope was accepted before the threat list arrived,
 * while metrics counters record a stranger's TLS failure and each delivery.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Correlation;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;

namespace LansaVio.Tests;

public sealed class CorrelationListenerTests
{
    /// <summary>
    /// Each certificate names its sensor in the CN, in a URI subject alternative name and by the
    /// loopback address. It is valid from five minutes back, allowing for clock skew, and is signed
    /// by the CA with a fixed serial. Create returns a certificate without the private key, so a
    /// copy with the key attached is returned.
    /// </summary>
    private static X509Certificate2 Issue(X509Certificate2 ca, string sensorId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + sensorId, key, HashAlgorithmName.SHA256);
        var sans = new SubjectAlternativeNameBuilder();
        sans.AddUri(new Uri("urn:lansavio:sensor:" + sensorId));
        sans.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(sans.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1), [1, 2, 3, 4]);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>A peer's envelope reaches the receiver through the listener, and a pushed list reaches its handler.</summary>
    [Fact]
    public async Task PublisherAndPushClientAreAnsweredByTheListener()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=test ca", caKey, HashAlgorithmName.SHA256);
        // The basic constraints mark the self-signed certificate as a CA, so it can issue the
        // sensor certificates.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(2));
        // Binding port 0 lets the system pick a free port, which is released again so the listener
        // can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var listening = new CorrelationSettings { SensorId = "b", ListenPort = port, Peers = ["https://127.0.0.1:9/"], PeerSensorIds = ["a"] };
        var sending = new CorrelationSettings { SensorId = "a", Peers = [$"https://127.0.0.1:{port}/"], PeerSensorIds = ["b"] };
        using var tlsA = CorrelationTls.Create([ca], Issue(ca, "a"));
        using var tlsB = CorrelationTls.Create([ca], Issue(ca, "b"));
        var receiver = new CorrelationReceiver(listening);
        var seen = new List<string>();
        // Callbacks may run on listener threads, so each adds to seen under a lock; the 200 that
        // the threat-list handler returns is what PushAsync reports.
        await using var listener = new CorrelationListener(listening, tlsB, receiver, maxConnections: 2,
            threatLists: (name, body, peer) => { lock (seen) seen.Add(name + " from " + peer); return 200; },
            accepted: (payload, agent) => { lock (seen) seen.Add(payload.SensorId + " via " + agent); });
        listener.Start();
        // A peer without a certificate from the mesh CA is a TLS error, counted, and the listener goes on serving.
        using (var stranger = new TcpClient())
        {
            await stranger.ConnectAsync(IPAddress.Loopback, port);
            // The client accepts any server certificate and presents none of its own, so the
            // listener cannot verify it against the mesh CA.
            using var ssl = new SslStream(stranger.GetStream(), false, (_, _, _, _) => true);
            try { await ssl.AuthenticateAsClientAsync("b"); await ssl.ReadAsync(new byte[1]); }
            catch (Exception ex) when (ex is IOException or AuthenticationException) { }
        }
        // Polls up to 50 times at 100 ms for the failure to be counted.
        for (int i = 0; i < 50 && listener.Metrics.AsDictionary()["tls_errors"] == 0; i++) await Task.Delay(100);
        Assert.Equal(1, listener.Metrics.AsDictionary()["tls_errors"]);
        await using var publisher = new CorrelationPublisher(sending, tlsA, "test-agent/1");
        publisher.Start();
        Assert.True(publisher.Publish(CorrelationEnvelope.FromDetection("a", new Detection("auth.failure", Severity.High, "x"), "127.0.0.1")));
        // Waits up to ten seconds for the publisher to report the delivery.
        for (int i = 0; i < 100 && publisher.Metrics.AsDictionary()["delivered"] == 0; i++) await Task.Delay(100);

        Assert.Equal(1, publisher.Metrics.AsDictionary()["delivered"]);
        Assert.Equal(1, receiver.Metrics.AsDictionary()["accepted"]);
        Assert.Equal(200, await ThreatListPushClient.PushAsync(sending.Endpoints[0], "b", "block-list", [1], tlsA, null, "test-agent/1", default));
        // accepted fired first for a's envelope with the publisher's agent string, then the push
        // arrived naming a as its peer.
        Assert.Equal(["a via test-agent/1", "block-list from a"], seen);
        Assert.Equal(1, listener.Metrics.AsDictionary()["threat_lists_accepted"]);
    }
}

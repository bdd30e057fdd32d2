using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Enrollment;

/// <summary>
/// The bare socket-level HTTPS/1.1 exchange every sensor-to-sensor helper
/// shares: one deadline-bounded connection to a peer, a mandatory mTLS
/// handshake, a check that the peer certificate carries the expected identity
/// (the local identity never does), <c>Connection: close</c> framing and one
/// answer-size cap. Encoding, URL shape and answer interpretation stay with
/// the callers.
/// </summary>
internal static class SensorPortExchange
{
	/// <summary>
	/// Runs one exchange. Returns the status, the body, the peer identity, the
	/// joined sensor-identity headers and a parsed <c>Retry-After</c>; protocol
	/// failures surface as <see cref="CorrelationException"/> and an exhausted
	/// deadline that was not the caller's own as <see cref="TimeoutException"/>.
	/// </summary>
	internal static async Task<Exchange> RunAsync(
		PeerEndpoint endpoint,
		string expectedPeerId,
		string localSensorId,
		CorrelationTls tls,
		string method,
		string target,
		byte[]? jsonBody,
		string userAgent,
		int maxAnswerBytes,
		TimeSpan timeout,
		string purpose,
		CancellationToken stoppingToken)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
		// One deadline covers connect, handshake, write and read together, not each step on its
		// own.
		deadline.CancelAfter(timeout);
		CancellationToken token = deadline.Token;
		try
		{
			using Socket socket = await CorrelationPublisher
				.ConnectAsync(endpoint, token).ConfigureAwait(false);
			// The socket is disposed by its own using, so neither wrapping stream owns or closes
			// it.
			await using var stream = new NetworkStream(socket, ownsSocket: false);
			await using var ssl = new SslStream(stream, leaveInnerStreamOpen: true);
			await ssl.AuthenticateAsClientAsync(tls.ClientOptions(endpoint.Host), token)
				.ConfigureAwait(false);
			X509Certificate remoteCertificate = ssl.RemoteCertificate
				?? throw new CorrelationException(
					"HTTPS connection has no authenticated peer certificate");
			// Mandatory mTLS has accepted some certificate that chains to the
			// configured root, whatever it names: the expected identity is
			// what the peer must carry.
			var peerId = PeerIdentity.SensorIdFromCertificate(
				CorrelationTls.AsCertificate2(remoteCertificate));
			// A peer naming the local identity is refused even when that identity was configured
			// as the expected peer.
			if (string.Equals(peerId, localSensorId, StringComparison.Ordinal)
				|| !string.Equals(peerId, expectedPeerId, StringComparison.Ordinal))
			{
				throw new PeerIdentityException(
					"peer certificate sensor identity does not match configured peer");
			}
			// The request is written only after the identity check, so nothing goes out to a peer
			// with the wrong identity.
			await ssl.WriteAsync(BuildRequest(
				endpoint, method, target, jsonBody, userAgent), token)
				.ConfigureAwait(false);
			await ssl.FlushAsync(token).ConfigureAwait(false);
			HttpWire.Head head = await HttpWire.ReadHeadAsync(ssl, token)
				.ConfigureAwait(false);
			int status = HttpWire.StatusCode(head.StartLine);
			// Reading one byte past the cap lets an oversized answer be seen as oversized instead
			// of silently truncated at exactly the cap.
			byte[] body = await HttpWire.ReadResponseBodyAsync(
				ssl, head, maxAnswerBytes + 1, token).ConfigureAwait(false);
			if (body.Length > maxAnswerBytes)
			{
				throw new CorrelationException(
					"the " + purpose + " answer exceeds its byte cap");
			}
			// A Retry-After holding one non-negative integer is returned parsed.
			var retryValues = head.Values("Retry-After");
			return new Exchange(
				status,
				body,
				peerId,
				string.Join(", ", head.Values("X-LansaVio-Sensor-ID")),
				retryValues.Count == 1
					&& int.TryParse(retryValues[0], NumberStyles.None,
						CultureInfo.InvariantCulture, out int seconds)
					? TimeSpan.FromSeconds(seconds)
					: null);
		}
		catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
		{
			throw new TimeoutException("the " + purpose + " exchange exceeded its deadline");
		}
	}

	/// <summary>
	/// Best-effort reason text of a non-success answer body - a fixed
	/// placeholder when it carries no usable <c>error</c> string.
	/// </summary>
	internal static string ErrorText(byte[] answer)
	{
		try
		{
			using var document = JsonDocument.Parse(answer);
			if (document.RootElement.ValueKind == JsonValueKind.Object
				&& document.RootElement.TryGetProperty("error", out JsonElement error)
				&& error.ValueKind == JsonValueKind.String)
			{
				return TextRules.SafeText(error.GetString(), 200);
			}
		}
		catch (JsonException)
		{
		}
		return "no reason given";
	}

	// One ready-to-send request with identity encoding and Connection: close -
	// a JSON content type only when a body is carried. The Host header names
	// the port only when it is not 443, and brackets IPv6 literals.
	private static byte[] BuildRequest(
		PeerEndpoint endpoint,
		string method,
		string target,
		byte[]? jsonBody,
		string userAgent)
	{
		// A colon can only appear in an IPv6 literal here, and such a host needs brackets in the
		// Host header, for example "[::1]:8443".
		var host = endpoint.Host.Contains(':', StringComparison.Ordinal)
			? "[" + endpoint.Host + "]" : endpoint.Host;
		if (endpoint.Port != 443)
		{
			host += ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture);
		}
		var builder = new StringBuilder()
			.Append(method).Append(' ').Append(target).Append(" HTTP/1.1\r\n")
			.Append("Host: ").Append(host).Append("\r\n")
			.Append("Accept-Encoding: identity\r\n");
		if (jsonBody is not null)
		{
			builder.Append("Content-Type: application/json\r\n")
				.Append("Content-Length: ")
				.Append(jsonBody.Length.ToString(CultureInfo.InvariantCulture))
				.Append("\r\n");
		}
		builder.Append("User-Agent: ").Append(userAgent).Append("\r\n")
			.Append("Connection: close\r\n\r\n");
		// ASCII encoding assumes the method, target, host and user agent hold no non-ASCII
		// characters; anything else would be turned into "?".
		var head = Encoding.ASCII.GetBytes(builder.ToString());
		if (jsonBody is null)
		{
			return head;
		}
		// The head and body are joined into one buffer, so they go out in a single write.
		var request = new byte[head.Length + jsonBody.Length];
		head.CopyTo(request, 0);
		jsonBody.CopyTo(request, head.Length);
		return request;
	}

	/// <summary>
	/// One answer, handed back as-is: status, body, the peer certificate's
	/// identity, every <c>X-LansaVio-Sensor-ID</c> value comma-joined so the
	/// caller stays authoritative about duplicates, and the delay parsed out of
	/// <c>Retry-After</c> when it is one non-negative integer.
	/// </summary>
	internal sealed record Exchange(
		int Status,
		byte[] Body,
		string PeerId,
		string Identity,
		TimeSpan? RetryAfter);
}

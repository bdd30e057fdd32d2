namespace LansaVio.Core.Enrollment;

/// <summary>A renewal which failed – no server reached, a server's refusal, or an answer which did not verify.</summary>
public sealed class CertificateRenewalException : Exception
{
	/// <summary>A refusal or a failed check, with the server's http status and request to wait when it gave them.</summary>
	public CertificateRenewalException(string message, int? status = null, TimeSpan? retryAfter = null) : base(message)
	{
		Status = status;
		RetryAfter = retryAfter;
	}

	/// <summary>A failure caused by another, such as a transport error rather than an answer.</summary>
	public CertificateRenewalException(string message, Exception inner) : base(message, inner)
	{
	}

	/// <summary>The server's answer's http status, nil when there was no answer.</summary>
	public int? Status { get; }

	/// <summary>The server's request to come back later – nil for none.</summary>
	public TimeSpan? RetryAfter { get; }
}

namespace LansaVio.Core.Enrollment;

/// <summary>A sync which failed – a transport error, an unwanted http status, or a body which could not be read.</summary>
public sealed class SensorSyncException : Exception
{
	/// <summary>
	/// Status and RetryAfter stay null unless given, so a failure without an answer carries
	/// neither.
	/// </summary>
	public SensorSyncException(string message, int? status = null, TimeSpan? retryAfter = null) : base(message)
	{
		Status = status;
		RetryAfter = retryAfter;
	}

	/// <summary>A transport error rather than an answer.</summary>
	public SensorSyncException(string message, Exception inner) : base(message, inner)
	{
	}

	/// <summary>The server's answer's http status, nil when there was no answer.</summary>
	public int? Status { get; }

	/// <summary>The server's request to come back later – nil for none.</summary>
	public TimeSpan? RetryAfter { get; }
}

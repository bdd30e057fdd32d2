using System.Text.Json;

namespace LansaVio.Core.Enrollment;

/// <summary>An answer to a sync before anyone parsed it – its status, its body and the server's own request to wait.</summary>
public sealed record SensorSyncAnswer(int Status, byte[] Body, TimeSpan? RetryAfter = null)
{
	/// <summary>An answer with the given status, carrying a reason in {"error":...}.</summary>
	public static SensorSyncAnswer Refused(int status, string reason, TimeSpan? retryAfter = null) =>
		new(status, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object>(StringComparer.Ordinal) { ["error"] = reason }), retryAfter);
}

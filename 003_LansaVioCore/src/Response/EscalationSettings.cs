using System.Text.Json;

namespace LansaVio.Core.Response;

// HELPER-FILL: members declared for the build; bodies marked NotImplementedException are to be written.
/// <summary>The response.escalation section: repeat offenders get longer blocks.</summary>
public sealed record EscalationSettings
{
    public static EscalationSettings Default { get; } = new();
    public bool Enabled { get; init; }
    public IReadOnlySet<string> MaxCategories { get; init; } = new HashSet<string>();
    public IReadOnlyList<TimeSpan> Steps { get; init; } = [];
    public TimeSpan Remember { get; init; }
    public static EscalationSettings FromJson(JsonElement value, int maxDurationMinutes) => throw new NotImplementedException();
}

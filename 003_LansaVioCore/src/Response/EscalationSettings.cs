using System.Globalization;
using System.Text.Json;

namespace LansaVio.Core.Response;

// The response.escalation section:
//
//   "escalation": {
//     "enabled": true,
//     "steps_minutes": [60, 1440, 10080],
//     "max_categories": ["deception.honey_credential"],
//     "remember_minutes": 43200
//   }
//
// Absent, escalation is on with the built-in ladder (ResponseSettings.EscalatedDuration) and an
// offender is remembered for 30 days.
/// <summary>The response.escalation section: repeat offenders get longer blocks.</summary>
public sealed record EscalationSettings
{
    /// <summary>How long an offender is remembered when the section does not say: 30 days.</summary>
    private static readonly TimeSpan DefaultRemember = TimeSpan.FromMinutes(ResponseSettings.LongestMinutes);

    public static EscalationSettings Default { get; } = new() { Enabled = true, Remember = DefaultRemember };

    /// <summary>Whether a repeat offender's block grows with each offence.</summary>
    public bool Enabled { get; init; }

    /// <summary>Categories that take the longest block allowed from the first offence.</summary>
    public IReadOnlySet<string> MaxCategories { get; init; } = new HashSet<string>();

    /// <summary>The block for the first, second, … offence; empty takes the built-in ladder.</summary>
    public IReadOnlyList<TimeSpan> Steps { get; init; } = [];

    /// <summary>How long after its last offence an address is forgotten.</summary>
    public TimeSpan Remember { get; init; }

    /// <summary>
    /// The section as written; a broken one is an error. Each step is held to
    /// <paramref name="maxDurationMinutes"/>, the response's longest block.
    /// </summary>
    public static EscalationSettings FromJson(JsonElement value, int maxDurationMinutes)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("response.escalation must be an object");
        // Unknown keys are refused, so a misspelt setting cannot silently fall back to a default.
        foreach (var property in value.EnumerateObject())
        {
            if (property.Name is not ("_comment" or "enabled" or "steps_minutes" or "max_categories" or "remember_minutes"))
                throw new ArgumentException("response.escalation." + property.Name + " is not a known setting");
        }
        // A section without enabled keeps escalation on, as it is without the section.
        var enabled = !value.TryGetProperty("enabled", out var e) || e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new ArgumentException("response.escalation.enabled must be true or false"),
        };

        var steps = new List<TimeSpan>();
        if (value.TryGetProperty("steps_minutes", out var s))
        {
            var shape = string.Create(CultureInfo.InvariantCulture,
                $"response.escalation.steps_minutes must be a list of at most 16 whole numbers from 1 to {maxDurationMinutes} (response.max_duration_minutes)");
            if (s.ValueKind != JsonValueKind.Array || s.GetArrayLength() > 16)
                throw new ArgumentException(shape);
            foreach (var item in s.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var minutes) || minutes < 1 || minutes > maxDurationMinutes)
                    throw new ArgumentException(shape);
                steps.Add(TimeSpan.FromMinutes(minutes));
            }
        }

        IReadOnlySet<string> categories = new HashSet<string>(StringComparer.Ordinal);
        if (value.TryGetProperty("max_categories", out var c))
        {
            if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() > 32)
                throw new ArgumentException("response.escalation.max_categories must be a list of at most 32 detection categories");
            categories = c.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString()! : "")
                .Select(name => name.Length is > 0 and <= 96 && name.All(character => char.IsAsciiLetterLower(character)
                        || char.IsAsciiDigit(character) || character is '_' or '-' or '.')
                    ? name
                    : throw new ArgumentException("response.escalation.max_categories holds an invalid category name"))
                .ToHashSet(StringComparer.Ordinal);
        }

        var remember = DefaultRemember;
        if (value.TryGetProperty("remember_minutes", out var r))
        {
            if (r.ValueKind != JsonValueKind.Number || !r.TryGetInt32(out var minutes) || minutes < 1 || minutes > ResponseSettings.LongestMinutes)
                throw new ArgumentException(string.Create(CultureInfo.InvariantCulture,
                    $"response.escalation.remember_minutes must be a whole number from 1 to {ResponseSettings.LongestMinutes}"));
            remember = TimeSpan.FromMinutes(minutes);
        }

        return new EscalationSettings { Enabled = enabled, Steps = steps, MaxCategories = categories, Remember = remember };
    }
}

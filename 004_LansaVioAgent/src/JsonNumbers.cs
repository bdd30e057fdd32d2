using System.Text.Json;

namespace LansaVio.Agent;

/// <summary>
/// Strict readers of JSON numbers: a value counts only when it is a JSON number that fits the
/// type exactly; a string of digits, a fraction for an integer or an out-of-range value does not.
/// </summary>
public static class JsonNumbers
{
    public static bool TryInt32(JsonElement value, out int number)
    {
        number = 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }

    public static bool TryInt64(JsonElement value, out long number)
    {
        number = 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out number);
    }

    /// <summary>Only finite values count.</summary>
    public static bool TryDouble(JsonElement value, out double number)
    {
        number = 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) && double.IsFinite(number);
    }
}

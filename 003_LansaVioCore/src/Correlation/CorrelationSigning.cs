namespace LansaVio.Core.Correlation;

/// <summary>The answer bodies the listener writes on its channels.</summary>
internal static class CorrelationSigning
{
    /// <summary>
    /// The JSON body for an answer with <paramref name="status"/>: like every correlation channel's, it tells only
    /// whether the request was accepted (200, or 202 for a stored list) or not, never why. ASCII, so its length in
    /// characters is its length in bytes.
    /// </summary>
    internal static string HttpJson(int status) =>
        status is 200 or 202 ? "{\"accepted\":true,\"findings\":0}" : "{\"accepted\":false}";
}

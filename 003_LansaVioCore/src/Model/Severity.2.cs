/*
 * Severity rises from Info to Critical; the webhook code compares these values with >=, so their
 * order matters.
 */
namespace LansaVio.Core.Model;

public enum Severity { Info, Low, Medium, High, Critical }

/*
 * A DNS rule's result: rule, severity, summary, optional subject and evidence.
 */
using LansaVio.Core.Model;

namespace LansaVio.Core.Network;

public sealed record DnsFinding(
    string Rule,
    Severity Severity,
    string Summary,
    string? Subject,
    IReadOnlyDictionary<string, object?> Evidence);

/*
 * Immutable record of one persistence entry, compared by value equality.
 */
namespace LansaVio.Core.Persistence;

public sealed record PersistenceEntry(
    string Kind,
    string Name,
    string Command,
    string Fingerprint,
    bool Vendor);

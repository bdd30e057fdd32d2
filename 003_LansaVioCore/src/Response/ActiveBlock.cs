/*
 * Holds one block's details as an immutable positional record with value-based equality and no
 * behaviour.
 */
using System;

namespace LansaVio.Core.Response
{
    public sealed record ActiveBlock(
        string Address,
        string Direction,
        string Reason,
        DateTimeOffset Created,
        DateTimeOffset Expires,
        bool DryRun,
        bool Applied,
        int Requests
    );
}

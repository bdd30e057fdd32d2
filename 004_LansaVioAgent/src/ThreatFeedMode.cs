/*
 * Declares a three-value mode whose default, zero value is Off.
 */
using System;

namespace LansaVio.Agent
{
    public enum ThreatFeedMode { Off, LocalOnly, Full }
}

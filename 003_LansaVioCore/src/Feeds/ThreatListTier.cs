/*
 * Names the two threat-list tiers; an unset value defaults to Block.
 */
using System.Text.Json;

namespace LansaVio.Core.Feeds;

public enum ThreatListTier { Block, Flag }

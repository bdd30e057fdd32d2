/*
 * Combinable rewrite flags: Paths | ServerId is 5, and None is 0.
 */
using System;
using System.Text.Json;
using LansaVio.Core.Licensing;

namespace LansaVio.Core.Upgrade;

[Flags]
public enum JsonRewrite { None, Paths = 1, Schemas = 2, ServerId = 4 }

/*
 * Four health levels; an unset value reads as Unknown, not Ok.
 */
namespace LansaVio.Core.Status;

public enum HealthLevel { Unknown, Ok, Warning, Error }

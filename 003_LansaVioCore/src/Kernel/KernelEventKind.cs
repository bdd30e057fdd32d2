/*
 * Names four kernel event kinds; an unset value reads as ProcessStart.
 */
namespace LansaVio.Core.Kernel;

public enum KernelEventKind { ProcessStart, Connect, ProcessAccess, ProcessControl }

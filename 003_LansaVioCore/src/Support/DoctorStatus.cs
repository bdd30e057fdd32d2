/*
 * Four outcomes of a doctor check; an unset value reads as Pass.
 */
using LansaVio.Core.Licensing;
using LansaVio.Core.Status;

namespace LansaVio.Core.Support;

public enum DoctorStatus { Pass, Warn, Fail, Skip }

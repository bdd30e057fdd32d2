namespace LansaVio.Core.Licensing;

/// <summary>Outcome of one license file review.</summary>
public enum LicenseState { Valid, Grace, Expired, Invalid, Missing }

/// <summary>Outcome of reviewing the installed package's separate offline
/// license.</summary>
public enum LicenseAdoption { NotOffered, Saved, NotNewer, Refused }

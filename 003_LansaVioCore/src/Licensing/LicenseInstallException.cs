namespace LansaVio.Core.Licensing;

/// <summary>
/// The console's reason for not putting a licence on disk: one sentence, for the operator.
/// </summary>
/// <remarks>
/// <para>One type for all of them, named for what it is ("the licence does not include the server
/// feature") rather than for how it was found out ("verify", "parse", "expire") -- so a caller that
/// refuses to go on need catch exactly one thing, not the grab-bag such a split would have to be.</para>
/// </remarks>
public sealed class LicenseInstallException : Exception
{
    /// <param name="message">Why the licence was refused. A sentence, not a name.</param>
    public LicenseInstallException(string message) : base(message) { }

    /// <param name="message">Why the licence was refused. A sentence, not a name.</param>
    /// <param name="inner">What the refusal was found out to be.</param>
    public LicenseInstallException(string message, Exception inner) : base(message, inner) { }
}

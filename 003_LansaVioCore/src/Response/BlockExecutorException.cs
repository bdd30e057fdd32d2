namespace LansaVio.Core.Response;

/// <summary>
/// A firewall, executor or helper refused or failed an action; the message says what and why.
/// </summary>
public sealed class BlockExecutorException : Exception
{
    public BlockExecutorException(string message)
        : base(message)
    {
    }
}

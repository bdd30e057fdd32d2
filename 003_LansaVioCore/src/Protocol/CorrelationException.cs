namespace LansaVio.Core.Protocol;

/// <summary>A failure of the correlation transport: TLS, HTTP or the peer.</summary>
public class CorrelationException : Exception
{
    public CorrelationException(string message) : base(message) { }

    public CorrelationException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A correlation body refused, with the HTTP status that says why.</summary>
public sealed class CorrelationRejectedException : CorrelationException
{
    public CorrelationRejectedException(string message, int status, Exception? inner = null)
        : base(message, inner!)
    {
        Status = status;
    }

    public int Status { get; }
}

/// <summary>A peer's certificate or sensor identity does not match what was expected.</summary>
public sealed class PeerIdentityException : CorrelationException
{
    public PeerIdentityException(string message) : base(message) { }

    public PeerIdentityException(string message, Exception inner) : base(message, inner) { }
}

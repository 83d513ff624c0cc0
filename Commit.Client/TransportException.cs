namespace Commit.Client;

/// <summary>
/// The request could not be completed at all (offline, DNS, TLS, timeout).
/// </summary>
public sealed class TransportException : Exception
{
    public TransportException(string message) : base(message) { }

    /// <summary>
    /// Keeps the underlying network failure as InnerException.
    /// </summary>
    public TransportException(string message, Exception inner) : base(message, inner) { }
}

namespace Commit.Service;

/// <summary>An update that could not be unpacked, tried or put in; the running build stays.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }

    public UpdateException(string message, Exception inner) : base(message, inner) { }
}

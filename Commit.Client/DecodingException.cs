namespace Commit.Client;

/// <summary>
/// The server answered, but not in the shape this agent understands.
/// </summary>
public sealed class DecodingException : Exception
{
    /// <summary>
    /// Carries only a message, with no status or code.
    /// </summary>
    public DecodingException(string message) : base(message) { }
}

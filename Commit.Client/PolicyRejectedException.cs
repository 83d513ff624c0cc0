namespace Commit.Client;

/// <summary>
/// The server refused a proposed policy change, with a directed reason to
/// show the user.
/// </summary>
public sealed class PolicyRejectedException : Exception
{
    public string Reason { get; }

    /// <summary>
    /// Reason holds the same text as Message and is kept for display to the user.
    /// </summary>
    public PolicyRejectedException(string reason) : base(reason)
    {
        Reason = reason;
    }
}

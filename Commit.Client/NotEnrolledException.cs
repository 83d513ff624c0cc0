namespace Commit.Client;

/// <summary>
/// The device is not enrolled (or the server no longer recognizes it) —
/// the agent must enroll again before checks can succeed.
/// </summary>
public sealed class NotEnrolledException : Exception
{
    /// <summary>
    /// The message is fixed, so callers tell this case apart by type.
    /// </summary>
    public NotEnrolledException() : base("not enrolled") { }
}

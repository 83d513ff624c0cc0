/*
 * Represents the long-offline release decision as one of four nested cases: none, released with a
 * reason, deferred, or invalid with an error.
 */
namespace Commit.Client;

/// <summary>
/// The two-condition long-offline release decision (§8.3).
/// </summary>
public abstract record ReleaseDecision
{
    /// <summary>
    /// None holds no data, so record equality makes any two None instances equal.
    /// </summary>
    public sealed record None : ReleaseDecision;

    public sealed record Released(string Reason, string EffectiveAt) : ReleaseDecision;

    public sealed record Deferred(string EffectiveAt) : ReleaseDecision;

    public sealed record Invalid(string Error) : ReleaseDecision;
}

namespace Commit.Client;

/// <summary>
/// A decision the server has signed off on, for reuse by the same host
/// within <see cref="CacheSeconds"/>.
/// </summary>
public sealed record HostVerdict(string Decision, string? Category, int? CacheSeconds = null)
{
    /// <summary>
    /// A "block" decision without a category does not count as blocked.
    /// </summary>
    public bool Blocked => Decision == "block" && Category is not null;
}

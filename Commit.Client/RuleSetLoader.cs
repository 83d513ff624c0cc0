namespace Commit.Client;

/// Download-per-referenced-version flow for rule sets: cached versions are
/// used before any download, and a category whose download fails is reported
/// as missing.
public sealed class RuleSetLoader
{
    private readonly DeviceApi api;
    private readonly IBlocklistCache cache;

    public RuleSetLoader(DeviceApi api, IBlocklistCache cache)
    {
        this.api = api;
        this.cache = cache;
    }

    /// Fetches every referenced version the cache misses. Returns the rule set
    /// built so far plus the categories whose version could not be obtained.
    public async Task<(RuleSet ruleSet, List<string> missing)> LoadAsync(EffectivePolicy policy)
    {
        var lists = new List<Blocklist>();
        var missing = new List<string>();
        // Versions below 1 mean no blocklists are referenced, so nothing is fetched.
        if (policy.BlocklistVersion >= 1)
        {
            // The custom category has no downloadable list and is skipped here.
            foreach (var category in policy.Categories.Where(c => c != "custom"))
            {
                if (cache.Get(category, policy.BlocklistVersion) is { } cached)
                {
                    lists.Add(cached);
                    continue;
                }
                try
                {
                    var list = await api.FetchBlocklistAsync(category, policy.BlocklistVersion).ConfigureAwait(false);
                    // Only successfully fetched lists are cached, so a failed category is retried
                    // on the next load.
                    cache.Store(list);
                    lists.Add(list);
                }
                catch (Exception error) when (error is ApiException or TransportException or DecodingException)
                {
                    missing.Add(category);
                }
            }
        }
        // The rule set is returned even when categories are missing, so callers get partial
        // protection and the missing list together.
        return (new RuleSet(policy, lists), missing);
    }
}

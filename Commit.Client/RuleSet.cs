/*
 * Decides whether a host name is allowed, blocked or passed through. It looks the name up in three
 * lookup tables built once from a policy: explicit allow rules, custom block rules, and the rules
 * of those blocklists whose category the policy names. Lookups normalise the host first and stop
 * at the first table that matches.
 */
namespace Commit.Client;

public enum HostDecisionKind { Block, BlockCustom, Allow, Pass }

/// <summary>
/// Category is set only by Block, to the matching blocklist's category.
/// </summary>
public readonly record struct HostDecision(HostDecisionKind Kind, string? Category)
{
    public static HostDecision Block(string category) => new(HostDecisionKind.Block, category);
    public static HostDecision BlockCustom { get; } = new(HostDecisionKind.BlockCustom, null);
    public static HostDecision Allow { get; } = new(HostDecisionKind.Allow, null);
    public static HostDecision Pass { get; } = new(HostDecisionKind.Pass, null);

    public bool IsBlocked => Kind is HostDecisionKind.Block or HostDecisionKind.BlockCustom;
}

/// <summary>
/// The compiled rules of one policy: allow rules win, then custom rules (locked or not), then the
/// category lists the policy names. A rule of type "exact" matches that name alone; any other
/// rule matches the name and every name below it.
/// </summary>
public sealed class RuleSet
{
    private readonly Matcher allow = new();
    private readonly Matcher custom = new();
    private readonly Matcher lists = new();

    public RuleSet(EffectivePolicy policy, IReadOnlyList<Blocklist> blocklists)
    {
        // The tag here is empty, but Decide tests only for a non-null result, so an empty tag
        // still counts as a match.
        foreach (var rule in policy.AllowRules) allow.Add(rule, "");
        foreach (var rule in policy.CustomRules) custom.Add(rule, "custom");
        // Blocklists for categories the policy does not name are skipped.
        foreach (var list in blocklists.Where(l => policy.Categories.Contains(l.Category)))
            foreach (var rule in list.Rules) lists.Add(rule, list.Category);
    }

    public HostDecision Decide(string host)
    {
        // For example, "Ads.Example.COM." becomes "ads.example.com", matching how rule values are
        // stored.
        host = host.TrimEnd('.').ToLowerInvariant();
        if (allow.Find(host) is not null) return HostDecision.Allow;
        if (custom.Find(host) is not null) return HostDecision.BlockCustom;
        return lists.Find(host) is { } category ? HostDecision.Block(category) : HostDecision.Pass;
    }

    private sealed class Matcher
    {
        private readonly Dictionary<string, string> exact = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> domains = new(StringComparer.Ordinal);

        public void Add(BlockRule rule, string tag) =>
            (rule.RuleType == "exact" ? exact : domains).TryAdd(rule.Value.TrimEnd('.').ToLowerInvariant(), tag);

        public string? Find(string host)
        {
            // Exact rules are checked only against the full host.
            if (exact.TryGetValue(host, out var tag)) return tag;
            // Drops one leading label at a time: "a.b.com" tries "a.b.com", "b.com", then "com",
            // and stops when no dot remains.
            for (var name = host; name.Length > 0; name = name.IndexOf('.') is var dot and >= 0 ? name[(dot + 1)..] : "")
                if (domains.TryGetValue(name, out tag)) return tag;
            return null;
        }
    }
}

/*
 * Turns a policy JSON object into typed, read-only values for the client and decides whether a
 * commitment is currently in force. Committed lists and manual lists are merged for enforcement,
 * and only the committed ones are kept as locked. Also defines the filter status record and the
 * per-tick result object.
 */
using System.Text.Json.Nodes;
using Commit.Core;

namespace Commit.Client;

public sealed class EffectivePolicy
{
    public long PolicySeq { get; }
    public string Kind { get; }
    public bool Committed { get; }
    public string? CommitmentId { get; }
    public string? LockedUntil { get; }
    public IReadOnlyList<string> LockedCategories { get; }
    public IReadOnlyList<string> Categories { get; }
    public IReadOnlyList<BlockRule> LockedCustomRules { get; }
    public IReadOnlyList<BlockRule> CustomRules { get; }
    public IReadOnlyList<BlockRule> AllowRules { get; }
    public long BlocklistVersion { get; }
    public long OfflineReleaseRuntimeSeconds { get; }
    public long HeartbeatIntervalSeconds { get; }
    public IReadOnlyList<string> ShutdownReleaseKeyIds { get; }

    public EffectivePolicy(JsonObject policy, bool offlineReleased)
    {
        PolicySeq = Long(policy["policy_seq"]) ?? 0;
        var kind = policy["kind"]?.GetValue<string>() ?? "blocking_only";
        // With offline release in effect, a "commitment" policy reports Kind "released" and never
        // counts as committed. A commitment also needs a commitment_id to be committed.
        Kind = offlineReleased && kind == "commitment" ? "released" : kind;
        CommitmentId = policy["commitment_id"]?.GetValue<string>();
        Committed = !offlineReleased && kind == "commitment" && CommitmentId != null;
        LockedUntil = policy["locked_until"]?.GetValue<string>();
        var cat = Strings(policy["categories"]);
        var man = Strings(policy["manual_categories"]);
        // Manual categories and manual rules are never locked. Nothing is locked unless the policy
        // is committed.
        LockedCategories = Committed ? cat : Array.Empty<string>();
        // Merged, de-duplicated and ordinal-sorted, so ["b","a"] plus ["a"] gives ["a","b"].
        Categories = cat.Concat(man).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();
        var rules = Rules(policy["custom_rules"]);
        var manual = Rules(policy["manual_custom_rules"]);
        LockedCustomRules = Committed ? rules : Array.Empty<BlockRule>();
        // Ordered by rule type, then value, so the output order does not depend on the input
        // order.
        CustomRules = rules.Concat(manual).Distinct().OrderBy(r => r.RuleType, StringComparer.Ordinal).ThenBy(r => r.Value, StringComparer.Ordinal).ToList();
        AllowRules = Rules(policy["allow_rules"]);
        BlocklistVersion = Long(policy["blocklist_version"]) ?? 0;
        // A missing value is passed to the clamp as long.MaxValue rather than zero.
        OfflineReleaseRuntimeSeconds = CommitCore.ClampOfflineRuntime(Long(policy["offline_release_runtime_seconds"]) ?? long.MaxValue);
        // If the key is absent or not a number, the interval defaults to 900 seconds.
        HeartbeatIntervalSeconds = Long(policy["heartbeat_interval_seconds"]) ?? 900;
        ShutdownReleaseKeyIds = Strings(policy["shutdown_release_key_ids"]);
    }

    /// <summary>
    /// Tries long, then int, then double truncated toward zero, so 12.9 becomes 12. Anything
    /// non-numeric yields null and the caller's default applies.
    /// </summary>
    private static long? Long(JsonNode? node) => node is JsonValue v ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (long)d : null : null;
    /// <summary>
    /// A non-array gives an empty list, and null items are dropped.
    /// </summary>
    private static List<string> Strings(JsonNode? node) => node is JsonArray a ? a.Select(item => item?.GetValue<string>()).Where(s => s != null).Select(s => s!).ToList() : new();
    private static List<BlockRule> Rules(JsonNode? node)
    {
        var list = new List<BlockRule>();
        if (node is not JsonArray a) return list;
        foreach (var item in a)
        {
            // Non-object entries, and entries missing either field, are skipped silently.
            if (item is not JsonObject obj) continue;
            var ruleType = obj["rule_type"]?.GetValue<string>();
            var value = obj["value"]?.GetValue<string>();
            if (ruleType != null && value != null) list.Add(new BlockRule(ruleType, value));
        }
        return list;
    }
}

public sealed record FilterStatus(bool Running, long PolicySeq, long BlocklistVersion, string? StartedAt = null, int PendingEvents = 0);

/// <summary>
/// Filled in step by step during one tick. Enrolled starts true, and Errors collects messages
/// rather than stopping the tick.
/// </summary>
public sealed class TickReport
{
    public bool Enrolled { get; set; } = true;
    public bool Attested { get; set; }
    public ReleaseDecision? GlobalRelease { get; set; }
    public RefreshResult? Refresh { get; set; }
    public List<string> MissingCategories { get; set; } = new();
    public string? ProtectionState { get; set; }
    public bool FilterConfigured { get; set; }
    public bool FilterRunning { get; set; }
    public long? RulesPublished { get; set; }
    public int EventsSent { get; set; }
    public bool OfflineReleaseFired { get; set; }
    public bool Unauthenticated { get; set; }
    public List<string> Errors { get; } = new();
}

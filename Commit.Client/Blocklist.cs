/*
 * Immutable value-equality records hold event batch counts and a versioned, per-category list of
 * typed rules.
 */
namespace Commit.Client;

public sealed record EventBatchResult(int Accepted, int Deduplicated);
public sealed record BlockRule(string RuleType, string Value);
public sealed record Blocklist(string Category, long Version, IReadOnlyList<BlockRule> Rules);

namespace Commit.Client;

/// <summary>
/// The result of one policy refresh: the outcome plus the resulting applied
/// policy_seq (which re-anchors the agent's receipt baseline, §6.8.6).
/// </summary>
public sealed record RefreshResult(RefreshOutcome Outcome, long PolicySeq);

public enum RefreshOutcome { Applied, Unchanged, Ignored }

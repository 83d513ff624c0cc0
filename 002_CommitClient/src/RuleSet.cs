namespace Commit.Client;

/// <summary>
/// Pass means no rule matched, which is distinct from an explicit Allow.
/// </summary>
public enum HostDecisionKind { Block, BlockCustom, Allow, Pass }

public readonly record struct HostDecision(HostDecisionKind Kind, string? Category)
{
    public static HostDecision Block(string category) => new(HostDecisionKind.Block, category);
    public static HostDecision BlockCustom { get; } = new(HostDecisionKind.BlockCustom, null);
    public static HostDecision Allow { get; } = new(HostDecisionKind.Allow, null);
    public static HostDecision Pass { get; } = new(HostDecisionKind.Pass, null);

    /// <summary>
    /// Both category and custom blocks count as blocked; Allow and Pass do not.
    /// </summary>
    public bool IsBlocked => Kind is HostDecisionKind.Block or HostDecisionKind.BlockCustom;
}

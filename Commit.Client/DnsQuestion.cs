namespace Commit.Client;

/// <summary>
/// The pieces of a DNS question the cache needs, without dragging in a protocol stack.
/// </summary>
public sealed record DnsQuestion(string Name, ushort Type, ushort Class);

/*
 * Supplies a build number and a display version, each read once from assembly attributes, falling
 * back to fixed defaults.
 */
using System.Reflection;

namespace Commit.Client;

/// <summary>
/// The client's build number and display version, read from the entry assembly's metadata.
/// </summary>
public static class ClientBuild
{
    /// <summary>
    /// Tries the entry assembly, then the assembly holding this class, and settles on 0 if neither
    /// carries a usable value.
    /// </summary>
    public static long Number { get; } = Read(Assembly.GetEntryAssembly()) ?? Read(typeof(ClientBuild).Assembly) ?? 0;

    public static string Name { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Returns the first CommitBuild value that parses as a long; values that do not parse are
    /// skipped.
    /// </summary>
    private static long? Read(Assembly? assembly) =>
        assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
                 .Where(a => a.Key == "CommitBuild")
                 .Select(a => long.TryParse(a.Value, out var n) ? n : (long?)null)
                 .FirstOrDefault(value => value.HasValue);
}

using System.Text.Json;

namespace Commit.Client;

/// <summary>Downloaded blocklists, by category and version.</summary>
public interface IBlocklistCache
{
    Blocklist? Get(string category, long version);
    void Store(Blocklist list);
}

/// <summary>One JSON file per list, named category.version.json, in one directory.</summary>
public sealed class FileBlocklistCache(string directory) : IBlocklistCache
{
    private string PathOf(string category, long version) => Path.Combine(directory, $"{Uri.EscapeDataString(category)}.{version}.json");

    public Blocklist? Get(string category, long version)
    {
        try { return JsonSerializer.Deserialize<Blocklist>(File.ReadAllText(PathOf(category, version)), ApiJson.Options); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    public void Store(Blocklist list) => AtomicFile.Write(PathOf(list.Category, list.Version), JsonSerializer.Serialize(list, ApiJson.Options));

    /// <summary>Deletes every list of another version.</summary>
    public void Prune(long version)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            if (!Path.GetFileNameWithoutExtension(file).EndsWith("." + version, StringComparison.Ordinal))
                File.Delete(file);
    }
}

/// <summary>What is handed to the filter: the rules of one policy and the categories they lack.</summary>
public sealed class FilterRules(EffectivePolicy policy, RuleSet rules, List<string> missing, DateTimeOffset publishedAt)
{
    public long PolicySeq => policy.PolicySeq;
    public string Kind => policy.Kind;
    public bool Committed => policy.Committed;
    public long BlocklistVersion => policy.BlocklistVersion;
    public RuleSet Rules => rules;
    public List<string> MissingCategories => missing;
    public bool IsComplete => missing.Count == 0;
    public DateTimeOffset PublishedAt => publishedAt;
}

/// <summary>The enforcement layer the engine publishes rules to and reads state and events from.</summary>
public interface IFilterControl
{
    Task PublishAsync(FilterRules rules);
    Task<FilterStatus?> StatusAsync();
    Task<IReadOnlyList<CoalescedEvent>> TakeEventsAsync();
}

/// <summary>Raw readings of the machine the client runs on.</summary>
public interface IHostEnvironment
{
    string OsVersion { get; }
    long MonotonicSeconds { get; }
    Task<bool> FilterConfiguredAsync();
    bool? AppMonitorRunning { get; }
}

/// <summary>Whether this process's watch of running programs is up; nothing starts one on this build.</summary>
public static class ProcessWatch
{
    public static bool Active { get; set; }
}

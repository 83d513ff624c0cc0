/*
 * Holds the identity, policy and release records the client keeps between starts, and saves them
 * as one snake_case JSON file through AtomicFile, so each save replaces the whole file at once.
 * FileStateStore turns a missing file, an unreadable one or a JSON null into a fresh
 * ProtectionState, so Load never returns null and a damaged file starts over empty.
 */
using System.Text.Json;
using Commit.Core;

namespace Commit.Client;

public sealed record DeviceIdentity(string DeviceId, string InstallationId, string DeviceToken);

public sealed record GlobalReleaseRecord(string KeyId, string Reason, string EffectiveAt, string RecordedAt);

/// <summary>Everything the client keeps between starts.</summary>
public sealed class ProtectionState
{
    public DeviceIdentity? Identity { get; set; }
    public ClientState? Client { get; set; }
    public string? InstallationId { get; set; }
    public string? OfflineReleasedAt { get; set; }
    public string? LastRejectedPolicy { get; set; }
    public string? TrustedTimeHighWater { get; set; }
    public GlobalReleaseRecord? GlobalRelease { get; set; }
    public string? LastServerContact { get; set; }
    /// <summary>
    /// Starts as a fresh accumulator, so a new state, or one read from a file without this
    /// property, does not hold null here.
    /// </summary>
    public OfflineReleaseAccumulator OfflineRelease { get; set; } = new();
}

public interface IStateStore
{
    ProtectionState Load();
    void Save(ProtectionState state);
}

/// <summary>The state as one JSON file; a missing or unreadable file loads as a fresh state.</summary>
public sealed class FileStateStore(string path) : IStateStore
{
    public ProtectionState Load()
    {
        try { return JsonSerializer.Deserialize<ProtectionState>(File.ReadAllText(path), ApiJson.Options) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    public void Save(ProtectionState state) => AtomicFile.Write(path, JsonSerializer.Serialize(state, ApiJson.Options));
}

public interface ITokenStore
{
    string? Load();
    void Save(string token);
    void Delete();
}

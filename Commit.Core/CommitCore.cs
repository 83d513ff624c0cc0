using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Commit.Core;

/// Client-side mirror of a signed-envelope public key.
public sealed record PinnedKey(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("public")] string Public,
    [property: JsonPropertyName("state")] string? State = null
);

/// Mirror of the pinned-key set passed to the native core.
public sealed record PinnedKeys(
    [property: JsonPropertyName("policy_keys")] IReadOnlyList<PinnedKey> PolicyKeys,
    [property: JsonPropertyName("release_keys")] IReadOnlyList<PinnedKey> ReleaseKeys,
    [property: JsonPropertyName("update_keys")] IReadOnlyList<PinnedKey>? UpdateKeys = null
);

/// Local client state owned by the native client.
public sealed class ClientState
{
    /// <summary>
    /// The native core reads and returns this value; the wrapper never changes it itself.
    /// </summary>
    [JsonPropertyName("highest_policy_seq")] public long HighestPolicySeq { get; set; }
    [JsonPropertyName("policy")] public JsonObject? Policy { get; set; }
    [JsonPropertyName("policy_bytes")] public string? PolicyBytes { get; set; }
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("installation_id")] public string InstallationId { get; set; } = "";

    public ClientState() { }

    public ClientState(string deviceId, string installationId)
    {
        DeviceId = deviceId;
        InstallationId = installationId;
    }
}

/// Result of verifying a release-manifest envelope and its install window.
public sealed record VerifiedRelease(
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("effective_at")] string EffectiveAt,
    [property: JsonPropertyName("minimum_client_version")] long MinimumClientVersion,
    [property: JsonPropertyName("reason")] string Reason
);

/// A verified update artefact for this platform.
public sealed record VerifiedUpdate(
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("build")] long Build,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size
);

/// Result of verifying an attestation envelope.
public sealed record Attestation(
    [property: JsonPropertyName("server_time")] string ServerTime,
    [property: JsonPropertyName("policy_seq")] long PolicySeq,
    [property: JsonPropertyName("commitment_id")] string CommitmentId,
    [property: JsonPropertyName("commitment_status")] string CommitmentStatus
);

/// A structured error returned by the native core or the wrapper.
public sealed class CoreException : Exception
{
    /// The stable error identifier.
    public string Name { get; }

    /// The full reply object that carried the error.
    public JsonObject Details { get; }

    /// <summary>
    /// The name doubles as the exception message.
    /// </summary>
    public CoreException(string name, JsonObject details) : base(name)
    {
        Name = name;
        Details = details;
    }
}

/// High-level wrapper over the native core ABI.
public static class CommitCore
{
    /// <summary>
    /// Null members are left out of the serialized JSON, so an absent policy or update key list is
    /// sent as a missing field rather than as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// Native core version string.
    public static string Version
    {
        get
        {
            var pointer = NativeCore.Version();
            try
            {
                return Marshal.PtrToStringUTF8(pointer) ?? "";
            }
            finally
            {
                NativeCore.StringFree(pointer);
            }
        }
    }

    /// Verifies and applies a device policy envelope. Returns the possibly
    /// updated state and whether it was applied or ignored.
    public static (ClientState State, PolicyOutcome Outcome) ApplyPolicy(
        ClientState state, string envelopeJson, PinnedKeys keys)
    {
        var reply = Take(NativeCore.PolicyApply(
            JsonSerializer.Serialize(state, Json), envelopeJson, JsonSerializer.Serialize(keys, Json)));
        // Any outcome other than the two known strings, including a missing one, fails the call
        // rather than being treated as ignored.
        var outcome = (string?)reply["outcome"] switch
        {
            "applied" => PolicyOutcome.Applied,
            "ignored" => PolicyOutcome.Ignored,
            var other => throw new CoreException("unexpected_outcome:" + other, reply),
        };
        // The caller should keep this returned state instead of the one passed in, since the
        // native core may have changed it.
        var resultState = reply["state"]?.Deserialize<ClientState>(Json)
            ?? throw new CoreException("missing_state", reply);
        return (resultState, outcome);
    }

    /// Verifies a release-policy envelope and its install window at `now`
    /// for the running client version.
    public static VerifiedRelease VerifyRelease(
        string envelopeJson, PinnedKeys keys, DateTimeOffset now, uint clientVersion)
    {
        // The native core receives a UTC timestamp to whole seconds with a literal Z, for example
        // 2024-01-02T03:04:05Z; fractional seconds and local offsets are dropped.
        var at = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var reply = Take(NativeCore.ReleaseVerify(envelopeJson, JsonSerializer.Serialize(keys, Json), at, clientVersion));
        return reply.Deserialize<VerifiedRelease>(Json) ?? throw new CoreException("bad_reply", reply);
    }

    /// Verifies an attestation envelope for the given device and nonce.
    public static Attestation VerifyAttestation(
        string envelopeJson, PinnedKeys keys, string deviceId, string nonce)
    {
        var reply = Take(NativeCore.AttestationVerify(
            envelopeJson, JsonSerializer.Serialize(keys, Json), deviceId, nonce));
        return reply.Deserialize<Attestation>(Json) ?? throw new CoreException("bad_reply", reply);
    }

    /// Selects and verifies an update artefact for `platform`, given the
    /// current build and the client's rollout bucket.
    public static VerifiedUpdate VerifyUpdate(
        string envelopeJson, PinnedKeys keys, string platform,
        long currentBuild, uint rolloutBucket)
    {
        var reply = Take(NativeCore.UpdateVerify(
            envelopeJson, JsonSerializer.Serialize(keys, Json), platform, currentBuild, rolloutBucket));
        return reply.Deserialize<VerifiedUpdate>(Json) ?? throw new CoreException("bad_reply", reply);
    }

    /// Clamps an offline-runtime request (seconds) via the native core.
    public static long ClampOfflineRuntime(long seconds) => NativeCore.ClampOfflineRuntime(seconds);

    private static JsonObject Take(nint pointer)
    {
        // A null reply is raised before the try block, so StringFree is never called with a null
        // pointer.
        if (pointer == IntPtr.Zero)
        {
            throw new CoreException("core_returned_null", new JsonObject());
        }

        try
        {
            // A reply that is valid JSON but not an object, such as an array or a bare value, is
            // rejected rather than read field by field.
            var reply = (JsonNode.Parse(Marshal.PtrToStringUTF8(pointer) ?? "") as JsonObject)
                ?? throw new CoreException("reply_not_object", new JsonObject());

            // A reply counts as success only when "ok" is literally true; a missing, null or false
            // value all take the error path.
            if ((bool?)reply["ok"] != true)
            {
                // The reply's "error" string becomes the exception name, and the whole reply is
                // kept as Details so callers can read any extra fields.
                throw new CoreException((string?)reply["error"] ?? "unknown", reply);
            }

            return reply;
        }
        finally
        {
            // Runs even when parsing or the ok check throws, so every non-null pointer the native
            // core hands back is freed exactly once, here and nowhere else.
            NativeCore.StringFree(pointer);
        }
    }
}

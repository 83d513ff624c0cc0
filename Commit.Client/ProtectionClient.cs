/*
 * Keeps one persisted ProtectionState, loaded from the store when the client is built, and saves
 * it after each change. Enrollment creates the identity and client state that policy refresh, time
 * attestation and heartbeats require; without them those calls throw NotEnrolledException. Each
 * accepted server exchange passes through TouchServer, which stamps the contact time and resets
 * the offline-runtime counter. RecordRuntime adds to that counter and sets OfflineReleasedAt once
 * a committed policy's runtime threshold is reached. Enrolling again, forgetting the device or
 * applying a new policy clears that release.
 */
using System.Security.Cryptography;
using Commit.Core;

namespace Commit.Client;

/// Enrollment, trusted time, policy refresh, heartbeats, the global-release
/// marker, and the runtime measurement feeding the offline-release latch.
/// The trusted-time high-water mark never decreases.
public sealed class ProtectionClient
{
    /// <summary>
    /// Sent to VerifyRelease so that release verification can check this client's protocol version.
    /// </summary>
    public const uint ProtocolClientVersion = 1;

    private readonly IStateStore store;
    private readonly ITokenStore? tokens;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<string> nonces;

    public DeviceApi Api { get; }
    public PinnedKeys Keys { get; }
    public string ClientVersion { get; }
    public ProtectionState State { get; private set; }

    public ProtectionClient(
        DeviceApi api,
        IStateStore store,
        PinnedKeys keys,
        string clientVersion,
        Func<DateTimeOffset>? clock = null,
        Func<string>? nonce = null,
        ITokenStore? tokens = null)
    {
        Api = api;
        Keys = keys;
        ClientVersion = clientVersion;
        this.store = store;
        this.tokens = tokens;
        // The clock and nonce source can be injected, so tests can fix both; by default they are
        // UTC now and RandomNonce.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        nonces = nonce ?? RandomNonce;
        // State is read only here; from then on every change is written back through store.Save.
        State = store.Load();
    }

    public DeviceIdentity? Identity => State.Identity;

    /// <summary>
    /// A new EffectivePolicy is built on each access, flagged as offline-released whenever
    /// OfflineReleasedAt is set.
    /// </summary>
    public EffectivePolicy? EffectivePolicy =>
        State.Client?.Policy is { } policy
            ? new EffectivePolicy(policy, State.OfflineReleasedAt != null)
            : null;

    public static string RandomNonce()
    {
        var raw = RandomNumberGenerator.GetBytes(32);
        // Base64url without padding: 32 bytes give 44 base64 characters ending in one '=', so the
        // nonce is 43 characters.
        return Convert.ToBase64String(raw).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public async Task<DeviceIdentity> EnrollAsync(string code, string name)
    {
        // An existing installation id is reused. It is saved before the network call, so a failed
        // enrollment retries with the same id.
        var installationId = State.InstallationId ?? Guid.NewGuid().ToString("D");
        State.InstallationId = installationId;
        store.Save(State);

        var platform = OperatingSystem.IsLinux() ? Platform.Linux : Platform.Windows;
        var result = await Api.EnrollAsync(code, platform, name, installationId).ConfigureAwait(false);
        var identity = new DeviceIdentity(result.DeviceId, installationId, result.DeviceToken);
        State.Identity = identity;
        State.Client = new ClientState(result.DeviceId, installationId);
        // A fresh enrollment starts with no offline release in effect.
        State.OfflineReleasedAt = null;
        TouchServer();
        store.Save(State);
        return identity;
    }

    public void Forget()
    {
        State.Identity = null;
        State.Client = null;
        State.OfflineReleasedAt = null;
        State.LastRejectedPolicy = null;
        // The token store is optional. InstallationId and the trusted-time high-water mark are
        // left in State.
        tokens?.Delete();
        store.Save(State);
    }

    public async Task<RefreshResult> RefreshPolicyAsync()
    {
        var client = State.Client ?? throw new NotEnrolledException();
        // Both the client state and the identity must be present.
        if (State.Identity == null) throw new NotEnrolledException();
        var fetched = await Api.FetchPolicyAsync(
            client.HighestPolicySeq > 0 ? client.HighestPolicySeq : null).ConfigureAwait(false);
        if (fetched.NotModified)
        {
            // A not-modified answer still counts as server contact.
            TouchServer();
            store.Save(State);
            return new RefreshResult(RefreshOutcome.Unchanged, client.HighestPolicySeq);
        }
        PolicyOutcome outcome;
        ClientState next;
        try
        {
            (next, outcome) = CommitCore.ApplyPolicy(client, fetched.EnvelopeJson!, Keys);
        }
        catch (CoreException error)
        {
            // The rejection is persisted before throwing. TouchServer is skipped on this path, so
            // a rejected envelope does not reset the offline baseline.
            State.LastRejectedPolicy = error.Name;
            store.Save(State);
            throw new PolicyRejectedException(error.Name);
        }
        TouchServer();
        // An ignored policy still counts as contact, but the existing client state is kept.
        if (outcome == PolicyOutcome.Ignored)
        {
            store.Save(State);
            return new RefreshResult(RefreshOutcome.Ignored, client.HighestPolicySeq);
        }

        State.Client = next;
        State.OfflineReleasedAt = null;
        State.LastRejectedPolicy = null;
        // The new policy is saved before the acknowledgement, so a failed acknowledgement still
        // leaves it applied locally.
        store.Save(State);
        await Api.AcknowledgePolicyAsync(next.HighestPolicySeq, clock()).ConfigureAwait(false);
        return new RefreshResult(RefreshOutcome.Applied, next.HighestPolicySeq);
    }

    public async Task<DateTimeOffset> AttestTimeAsync()
    {
        var identity = State.Identity ?? throw new NotEnrolledException();
        // A fresh nonce per request; the attestation must carry it and this device's id to verify.
        var nonce = nonces();
        var envelope = await Api.RequestTimeAttestationAsync(nonce).ConfigureAwait(false);
        var attested = CommitCore.VerifyAttestation(envelope, Keys, identity.DeviceId, nonce);
        if (Rfc3339.Parse(attested.ServerTime) is not { } verified)
            throw new DecodingException("attestation server_time");

        // The mark is raised only when none is stored (or it fails to parse) or the new time is
        // later. For example, with a stored 12:00 and an attested 11:59, 12:00 stays but 11:59 is
        // returned.
        if (Rfc3339.Parse(State.TrustedTimeHighWater) is not { } current || verified > current)
        {
            State.TrustedTimeHighWater = Rfc3339.Format(verified);
        }
        TouchServer();
        store.Save(State);
        return verified;
    }

    public DateTimeOffset? TrustedTimeHighWater =>
        Rfc3339.Parse(State.TrustedTimeHighWater);

    public async Task<ReleaseDecision> CheckGlobalReleaseAsync()
    {
        var envelope = await Api.FetchGlobalReleaseAsync().ConfigureAwait(false);
        // With no release published, State is left unchanged.
        if (envelope == null) return new ReleaseDecision.None();
        try
        {
            // The effective time is judged against the local clock.
            var verified = CommitCore.VerifyRelease(envelope, Keys, clock(), ProtocolClientVersion);
            State.GlobalRelease = new GlobalReleaseRecord(
                verified.KeyId, verified.Reason, verified.EffectiveAt, Rfc3339.Format(clock()));
            store.Save(State);
            return new ReleaseDecision.Released(verified.Reason, verified.EffectiveAt);
        }
        catch (CoreException error)
        {
            // A release that is not yet effective and carries its effective_at string is reported
            // as Deferred. Every other verification failure is Invalid, and State is not touched
            // on either path.
            if (error.Name == "not_effective_until"
                && error.Details["effective_at"]?.GetValue<string>() is { } effectiveAt)
                return new ReleaseDecision.Deferred(effectiveAt);
            return new ReleaseDecision.Invalid(error.Name);
        }
    }

    public bool GloballyReleased => State.GlobalRelease != null;

    /// <summary>
    /// The accessibility, private-DNS and integrity facts are fixed values. Revocation times are
    /// sent only when the capabilities carry them.
    /// </summary>
    public HeartbeatFacts HeartbeatFacts(WindowsCapabilities capabilities) => new()
    {
        ClientVersion = ClientVersion,
        OsVersion = capabilities.OsVersion,
        AcknowledgedPolicySeq = State.Client?.HighestPolicySeq ?? 0,
        PolicyValid = State.Client?.Policy != null,
        VpnActive = capabilities.FilterActive,
        UsageAccessActive = capabilities.AppMonitorPermitted,
        AppMonitorActive = capabilities.AppMonitorRunning,
        AccessibilityActive = false,
        PrivateDnsMode = "unknown",
        IntegrityState = "unavailable",
        IntegrityCheckedAt = null,
        Revocations = new HeartbeatFacts.RevocationFacts
        {
            VpnRevokedAt = capabilities.FilterRevokedAt is { } vpnRevoked
                ? Rfc3339.Format(vpnRevoked) : null,
            UsageAccessRevokedAt = capabilities.AppMonitorRevokedAt is { } monitorRevoked
                ? Rfc3339.Format(monitorRevoked) : null,
            ProtectionRevokedAt = null,
        },
    };

    public async Task<HeartbeatResult> HeartbeatAsync(WindowsCapabilities capabilities)
    {
        if (State.Identity == null) throw new NotEnrolledException();
        var result = await Api.HeartbeatAsync(HeartbeatFacts(capabilities)).ConfigureAwait(false);
        TouchServer();
        store.Save(State);
        return result;
    }

    public bool NeedsPolicyRefresh(HeartbeatResult result) =>
        result.PolicySeq > (State.Client?.HighestPolicySeq ?? 0);

    /// Record elapsed runtime since the previous sample and persist it.
    /// Returns true when this sample released the offline latch.
    public bool RecordRuntime(long monotonicSeconds)
    {
        // A lock-until time is passed only while the policy is committed; otherwise null.
        var lockedUntil = EffectivePolicy is { Committed: true } p
            ? Rfc3339.Parse(p.LockedUntil) : null;
        State.OfflineRelease.Record(monotonicSeconds, clock(), lockedUntil);
        var released = false;
        // OfflineReleasedAt acts as a one-shot guard, so only the first sample that crosses the
        // threshold returns true.
        if (EffectivePolicy?.Committed == true
            && State.OfflineReleasedAt == null
            && State.OfflineRelease.Due(EffectivePolicy.OfflineReleaseRuntimeSeconds))
        {
            State.OfflineReleasedAt = Rfc3339.Format(clock());
            released = true;
        }
        store.Save(State);
        return released;
    }

    /// Any authenticated server response is proof the device is online;
    /// it resets the offline-runtime baseline.
    private void TouchServer()
    {
        // The contact time is stored as RFC 3339 text from the injected clock.
        State.LastServerContact = Rfc3339.Format(clock());
        State.OfflineRelease.Reset();
    }
}

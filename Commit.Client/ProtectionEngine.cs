using Commit.Core;

namespace Commit.Client;

/// <summary>
/// One pass of the protection loop: time attestation, global release order,
/// policy, filter state, rules, category blocklists and events.
/// </summary>
public sealed class ProtectionEngine
{
    // Attestation and release checks once a day; policy every hour.
    public TimeSpan AttestationInterval { get; set; } = TimeSpan.FromDays(1);
    public TimeSpan ReleaseCheckInterval { get; set; } = TimeSpan.FromDays(1);
    public TimeSpan PolicyRefreshInterval { get; set; } = TimeSpan.FromHours(1);

    // Events sent per request.
    public int EventBatchSize { get; set; } = 100;

    /// <summary>
    /// Held in memory only, so a new engine treats every check as due on its first tick.
    /// </summary>
    public DateTimeOffset? LastAttestation { get; private set; }
    public DateTimeOffset? LastReleaseCheck { get; private set; }
    public DateTimeOffset? LastPolicyRefresh { get; private set; }
    readonly EventCoalescer events = new();

    /// <summary>The last rules compiled and handed to the driver. Left unchanged
    /// when a rebuild fails, in which case the filter keeps its previous rules.</summary>
    public FilterRules? PublishedRules { get; private set; }

    /// <summary>Whether the filter driver has been configured on this machine,
    /// independent of the running state, so "the driver was removed" stays
    /// distinguishable from "not installed yet".</summary>
    public bool FilterConfiguredOnce { get; private set; }

    /// <summary>When the filter driver was first found missing after having
    /// been configured.</summary>
    public DateTimeOffset? FilterLostAt { get; private set; }

    readonly RuleSetLoader loader;
    readonly IFilterControl filter;
    readonly IHostEnvironment environment;
    readonly FileBlocklistCache? cache;
    readonly Func<DateTimeOffset> clock;

    public ProtectionClient Client { get; }

    public EventOutbox Outbox { get; }

    public ProtectionEngine(ProtectionClient client, RuleSetLoader loader,
        IFilterControl filter, EventOutbox outbox, IHostEnvironment environment,
        FileBlocklistCache? cache = null, Func<DateTimeOffset>? clock = null)
    {
        Client = client;
        Outbox = outbox;
        this.loader = loader;
        this.filter = filter;
        this.environment = environment;
        this.cache = cache;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<TickReport> TickAsync()
    {
        var report = new TickReport();
        // Read once, so every step and timestamp in this tick shares the same instant.
        var now = clock();

        try
        {
            // Runs before the enrollment check, so runtime is recorded even on a machine with no
            // identity. Only file errors are caught here; anything else propagates out of the
            // tick.
            report.OfflineReleaseFired = Client.RecordRuntime(environment.MonotonicSeconds);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report.Errors.Add($"runtime: {e.Message}");
        }

        // Without an identity nothing else runs: no heartbeat, no publish and no event delivery.
        if (Client.Identity is null)
        {
            report.Enrolled = false;
            return report;
        }

        if (Due(LastAttestation, AttestationInterval, now))
        {
            try
            {
                await Client.AttestTimeAsync().ConfigureAwait(false);
                // Recorded only on success, so a failed attestation is tried again on the next
                // tick rather than a day later.
                LastAttestation = now;
                report.Attested = true;
            }
            catch (Exception e) when (IsExpected(e)) { Failed(report, "attestation", e); }
        }

        if (Due(LastReleaseCheck, ReleaseCheckInterval, now))
        {
            try
            {
                report.GlobalRelease =
                    await Client.CheckGlobalReleaseAsync().ConfigureAwait(false);
                // Only on success. Failures here are logged without going through Failed, so a 401
                // does not set Unauthenticated.
                LastReleaseCheck = now;
            }
            catch (Exception e) when (IsExpected(e))
            {
                report.Errors.Add($"release: {Describe(e)}");
            }
        }

        // A missing policy forces a refresh whatever the interval.
        if (Client.EffectivePolicy is null || Due(LastPolicyRefresh, PolicyRefreshInterval, now))
            await RefreshPolicyAsync(report, now).ConfigureAwait(false);

        // Must run before the publish step because it sets report.FilterRunning, which gates
        // publishing. It also feeds the heartbeat.
        var capabilities = await CapabilitiesAsync(report, now).ConfigureAwait(false);

        try
        {
            var heartbeat = await Client.HeartbeatAsync(capabilities).ConfigureAwait(false);
            report.ProtectionState = heartbeat.ProtectionState;
            // The heartbeat can ask for a second refresh in the same tick.
            if (Client.NeedsPolicyRefresh(heartbeat))
                await RefreshPolicyAsync(report, now).ConfigureAwait(false);
        }
        catch (Exception e) when (IsExpected(e)) { Failed(report, "heartbeat", e); }

        // Evaluate the enforcement path only while the driver is actually running.
        if (report.FilterRunning && Client.EffectivePolicy is { } policy
            && NeedsPublish(policy))
        {
            try
            {
                var (rules, missing) = await loader.LoadAsync(policy).ConfigureAwait(false);
                var publication = new FilterRules(policy, rules, missing, now);
                await filter.PublishAsync(publication).ConfigureAwait(false);
                // Set only after PublishAsync succeeds. A failed load or publish leaves the
                // previous rules, and NeedsPublish stays true so the next tick retries.
                PublishedRules = publication;
                report.RulesPublished = publication.PolicySeq;
                report.MissingCategories = missing;
                // The cache is pruned only after a publication with every category present, so
                // files still needed as fallbacks are kept.
                if (missing.Count == 0) cache?.Prune(policy.BlocklistVersion);
            }
            catch (Exception e) when (IsExpected(e))
            {
                report.Errors.Add($"publish: {Describe(e)}");
            }
        }
        else if (PublishedRules is { } published)
        {
            // With no publish this tick, the report still carries the missing categories of the
            // rules the driver holds.
            report.MissingCategories = published.MissingCategories;
        }

        await DeliverEventsAsync(report, now).ConfigureAwait(false);
        return report;
    }

    /// <summary>Drains driver and configuration events through the durable outbox
    /// until the server accepts them. Safe to call on its own.</summary>
    public async Task<int> FlushEventsAsync()
    {
        // A throwaway report; its errors are dropped and only the sent count is returned.
        var report = new TickReport();
        // Even with the driver down or its status unreadable, the coalesced
        // snapshot still moves to disk.
        try
        {
            Outbox.Append(events.Take(clock(), true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the snapshot cannot be written, nothing is sent, even events already pending on
            // disk.
            return 0;
        }
        await DeliverEventsAsync(report, clock()).ConfigureAwait(false);
        return report.EventsSent;
    }

    async Task RefreshPolicyAsync(TickReport report, DateTimeOffset now)
    {
        try
        {
            var refresh = await Client.RefreshPolicyAsync().ConfigureAwait(false);
            LastPolicyRefresh = now;
            report.Refresh = refresh;
            if (refresh.Outcome == RefreshOutcome.Applied)
            {
                events.Record("policy_applied", "applied",
                    seq: refresh.PolicySeq, now: now);
            }
        }
        catch (PolicyRejectedException e)
        {
            // A rejection counts as a completed refresh, so it waits a full interval. Other
            // failures leave the timestamp unchanged and retry on the next tick.
            LastPolicyRefresh = now;
            report.Errors.Add($"policy rejected: {e.Reason}");
            events.Record("policy_rejected", e.Reason,
                seq: Client.State.Client?.HighestPolicySeq, now: now);
        }
        catch (Exception e) when (IsExpected(e)) { Failed(report, "policy", e); }
    }

    /// <summary>
    /// What the driver exposes. `protection_enabled` follows the driver, never
    /// the service. Whenever the driver is not running a protection_disabled
    /// event is recorded, detailed as not running, disabled after having been
    /// configured, or never installed.
    /// </summary>
    async Task<WindowsCapabilities> CapabilitiesAsync(TickReport report, DateTimeOffset now)
    {
        var configured = await environment.FilterConfiguredAsync().ConfigureAwait(false);
        var status = await filter.StatusAsync().ConfigureAwait(false);
        // An unconfigured driver never counts as running, whatever its status reports.
        var running = configured && status is { Running: true };
        report.FilterConfigured = configured;
        report.FilterRunning = running;

        if (configured)
        {
            FilterConfiguredOnce = true;
            FilterLostAt = null;
        }
        else if (FilterConfiguredOnce)
        {
            // Keeps the first time the driver was found missing. It is cleared only once the
            // driver is configured again.
            FilterLostAt ??= now;
        }

        if (!running)
        {
            var detail = configured ? "filter_not_running"
                : FilterConfiguredOnce ? "filter_disabled"
                : "filter_not_installed";
            events.Record("protection_disabled", detail, seq: Client.State.Client?.HighestPolicySeq, now: now);
        }
        return new WindowsCapabilities(environment.OsVersion,
            FilterActive: running,
            AppMonitorPermitted: environment.AppMonitorRunning,
            AppMonitorRunning: environment.AppMonitorRunning,
            FilterRevokedAt: FilterLostAt);
    }

    bool NeedsPublish(EffectivePolicy policy)
    {
        if (PublishedRules is not { } published) return true;
        // An incomplete publication, one with missing categories, is rebuilt on every tick until
        // all categories load.
        return published.PolicySeq != policy.PolicySeq || published.Kind != policy.Kind
            || published.Committed != policy.Committed || !published.IsComplete;
    }

    // Queued app events are always delivered, even while the driver is down.
    async Task DeliverEventsAsync(TickReport report, DateTimeOffset now)
    {
        try
        {
            Outbox.Append(await filter.TakeEventsAsync().ConfigureAwait(false));
        }
        catch (Exception e) when (IsExpected(e))
        {
            report.Errors.Add($"events: {Describe(e)}");
        }

        // Made durable before the first send, so a lost request cannot lose
        // what was already recorded.
        try
        {
            Outbox.Append(events.Take(now, false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report.Errors.Add($"outbox: {e.Message}");
        }

        while (true)
        {
            List<CoalescedEvent> pending;
            // Re-read on each pass, so a batch is always the current head of the outbox.
            try { pending = Outbox.Pending(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                report.Errors.Add($"outbox: {e.Message}");
                break;
            }
            if (pending.Count == 0) break;

            var batch = pending.Take(EventBatchSize).ToList();
            try
            {
                await Client.Api.SendEventsAsync(batch).ConfigureAwait(false);
                // Removed only after the send succeeds. If the response is lost after the server
                // accepted the batch, it is sent again, so delivery is at least once.
                Outbox.RemoveFirst(batch.Count);
                report.EventsSent += batch.Count;
            }
            catch (ApiException e) when
                (e.Status is >= 400 and < 500 and not 429 and not 401 and not 403)
            {
                // The server refused these deterministically; retrying verbatim
                // can only be refused too. 429 is the other way round: it is
                // worth keeping for a cooler tick. 401 and 403 concern the device's
                // credentials, not the batch, which is kept until the device authenticates again.
                Outbox.RemoveFirst(batch.Count);
                Failed(report, "events", e);
                break;
            }
            catch (Exception e) when (IsExpected(e))
            {
                // Transport and 5xx failures keep the batch at the head of the outbox and end this
                // tick's delivery.
                Failed(report, "events", e);
                break;
            }
        }
    }

    /// <summary>
    /// Never run means due. For example, last at 10:00 with a 1h interval becomes due at 11:00, not
    /// at 10:59.
    /// </summary>
    static bool Due(DateTimeOffset? last, TimeSpan interval, DateTimeOffset now)
        => last is null || now - last.Value >= interval;

    /// <summary>What one loop step may legitimately fail with. Anything else
    /// propagates to the caller instead of being recorded as an ordinary step
    /// failure.</summary>
    static bool IsExpected(Exception e)
        => e is ApiException or TransportException or DecodingException
            or NotEnrolledException or CoreException or IOException or InvalidOperationException;

    static void Failed(TickReport report, string step, Exception e)
    {
        report.Errors.Add($"{step}: {Describe(e)}");
        // A 401 from any step routed through here marks the report unauthenticated.
        if (e is ApiException { Status: 401 }) report.Unauthenticated = true;
    }

    static string Describe(Exception e) => e switch
    {
        ApiException api => $"http {api.Status} {api.Code}",
        TransportException transport => $"transport {transport.Message}",
        DecodingException decoding => $"decoding {decoding.Message}",
        NotEnrolledException => "not enrolled",
        _ => e.Message,
    };
}

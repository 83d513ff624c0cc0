namespace Commit.Client;

/// <summary>Enrollment result: device identity and token.</summary>
public sealed record EnrollmentResult(string DeviceId, string DeviceToken, long PolicySeq);

/// <summary>A policy envelope fetch result.</summary>
public sealed record PolicyFetch(bool NotModified, string? EnvelopeJson, string? Etag)
{
    /// <summary>Not modified: no envelope and no ETag.</summary>
    public static PolicyFetch Unchanged { get; } = new(true, null, null);
}

/// <summary>Facts bundled into one heartbeat.</summary>
public sealed class HeartbeatFacts
{
    public string ClientVersion { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public long AcknowledgedPolicySeq { get; set; }
    public bool PolicyValid { get; set; }
    public bool VpnActive { get; set; }
    /// <summary>
    /// Defaults to "unknown" instead of an empty string, so a heartbeat built without this fact
    /// still names a mode.
    /// </summary>
    public string PrivateDnsMode { get; set; } = "unknown";
    /// <summary>
    /// Nullable, unlike AccessibilityActive, so null means the fact was not set, which is distinct
    /// from false.
    /// </summary>
    public bool? UsageAccessActive { get; set; }
    public bool? AppMonitorActive { get; set; }
    public bool AccessibilityActive { get; set; }
    /// <summary>
    /// Null unless a caller sets it.
    /// </summary>
    public RevocationFacts? Revocations { get; set; }
    /// <summary>
    /// Stays "unavailable" until a caller sets a state.
    /// </summary>
    public string IntegrityState { get; set; } = "unavailable";
    public sealed class RevocationFacts
    {
        public string? VpnRevokedAt { get; set; }
        public string? UsageAccessRevokedAt { get; set; }
        public string? ProtectionRevokedAt { get; set; }
    }
    public string? IntegrityCheckedAt { get; set; }
}

/// <summary>Heartbeat result returned by the server.</summary>
public sealed record HeartbeatResult(long PolicySeq, string ServerTime, string? ProtectionState);

/// <summary>Events of one kind counted together over a time window.</summary>
public sealed record CoalescedEvent(
    string Type,
    string Reason,
    string Category,
    long? PolicySeq,
    string WindowStart,
    string WindowEnd,
    int Count);

/// <summary>The platform an enrollment names, sent lowercased.</summary>
public enum Platform { Windows, Linux }

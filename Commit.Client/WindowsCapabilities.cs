namespace Commit.Client;

/// <summary>
/// What the local Windows enforcement layer reports about itself in a
/// device health report.
/// </summary>
public sealed record WindowsCapabilities(
    string OsVersion,
    bool FilterActive,
    bool? AppMonitorPermitted,
    bool? AppMonitorRunning,
    DateTimeOffset? FilterRevokedAt = null,
    DateTimeOffset? AppMonitorRevokedAt = null);

/*
 * Supplies the client with host readings, a state location, a file-based key store and the service
 * settings. WindowsHost answers IHostEnvironment from the runtime and from a delegate passed in
 * for the filter check. Its DataDirectory picks where state lives on each platform.
 * PlainFileTokenStore keeps the key as the whole text of one file, and CommitOptions is the
 * settings object, whose empty ApiBaseUrl means not configured.
 */
using Commit.Client;
using Commit.Core;

namespace Commit.Service;

/// <summary>
/// OS-backed implementation of <see cref="IHostEnvironment"/>. It reports raw
/// readings only; WHETHER a case applies is decided by the client against the
/// pinned policy.
/// </summary>
/// <remarks>Builds an environment.</remarks>
public sealed class WindowsHost(Func<bool> filterConfigured) : IHostEnvironment
{
    /// <summary>
    /// Called afresh on every FilterConfiguredAsync, so the answer follows the current state rather
    /// than a value taken at construction.
    /// </summary>
    private readonly Func<bool> filterConfigured = filterConfigured;

    /// <inheritdoc />
    public string OsVersion => Environment.OSVersion.Version.ToString();

    /// <inheritdoc />
    public long MonotonicSeconds => Environment.TickCount64 / 1000;

    /// <inheritdoc />
    public Task<bool> FilterConfiguredAsync() => Task.FromResult(this.filterConfigured());

    /// <summary>Whether the process watch is active: null where the service cannot ask.</summary>
    public bool? AppMonitorRunning => OperatingSystem.IsWindows() ? ProcessWatch.Active : null;

    /// <summary>
    /// Where this machine keeps its state. On Windows under
    /// <c>%ProgramData%\Commit</c>.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            // Checked in order: Windows uses the common application data folder, Linux as root
            // uses a fixed system directory, and everything else uses a hidden folder in the
            // user's profile.
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Commit");
            }
            if (OperatingSystem.IsLinux() && Environment.UserName == "root")
            {
                return "/var/lib/dravafen";
            }
            // Per user, so different non-root users get separate state.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".commit-service");
        }
    }
}

/// <summary>
/// The organisation key, stored so the environment can work without a terminal.
/// </summary>
public sealed class PlainFileTokenStore(string path) : ITokenStore
{
    /// <summary>
    /// The file's whole contents are the key: Load returns them untrimmed, so a trailing newline
    /// becomes part of the key, and null when the file is absent.
    /// </summary>
    private readonly string path = path;

    /// <inheritdoc />
    public string? Load() => File.Exists(this.path) ? File.ReadAllText(this.path) : null;

    /// <inheritdoc />
    public void Save(string token) => AtomicFile.Write(this.path, token);

    /// <inheritdoc />
    public void Delete()
    {
        // Deleting a key that was never saved does nothing.
        if (File.Exists(this.path))
        {
            File.Delete(this.path);
        }
    }
}

/// <summary>Configuration for the Commit service. Pins and endpoints come from config, never compiled in.</summary>
public sealed class CommitOptions
{
    /// <summary>Backend base URL. Empty = not yet configured, so the service idles safely.</summary>
    public string ApiBaseUrl { get; set; } = "";

    /// <summary>Where the client is pointed when it finds no usable network.</summary>
    public string DashboardUrl { get; set; } = "";

    /// <summary>Pinned policy-signing keys. Committed with the code; no network fetch.</summary>
    public List<PinnedKey> PolicyKeys { get; set; } = [];

    /// <summary>Pinned release keys.</summary>
    public List<PinnedKey> ReleaseKeys { get; set; } = [];

    /// <summary>Local listen address.</summary>
    public string DnsListen { get; set; } = "127.0.0.1:53";

    /// <summary>
    /// Bootstrap recursion targets used only to reach the backend before the local
    /// resolver exists. After policy verification the block lists are authoritative.
    /// </summary>
    public List<string> Upstreams { get; set; } = [];

    /// <summary>Whether lockdown is applied.</summary>
    public bool ApplyLockdown { get; set; } = true;

    /// <summary>
    /// Pinned update-signing keys, a separate array from <see cref="PolicyKeys"/>:
    /// policy verification and update verification are independent authorities.
    /// </summary>
    public List<PinnedKey> UpdateKeys { get; set; } = [];

    /// <summary>
    /// Whether a held build is applied and the receiver restarted into it once the
    /// policy allows it. Fleet policy is the wider switch: this only lets this
    /// machine act on what the policy already permits.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// The directory the running program was installed to. It cannot be derived
    /// from where the files happen to be at run time.
    /// </summary>
    public string InstallDirectory { get; set; } = "";

    /// <summary>
    /// Whether the receiver's own process watch runs inside this process. On by default.
    /// </summary>
    public bool WatchProcesses { get; set; } = true;

    /// <summary>The local IPC channel name the companion connects to.</summary>
    public string PipeName { get; set; } = "commit-service";
}

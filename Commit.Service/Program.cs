/*
 * The service's start. "--selftest" runs the installation checks, "enroll CODE NAME" enrolls this
 * machine, and no arguments runs the protection loop, the DNS filter and the control pipe until the
 * process is stopped or an update has been put in.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Commit.Client;
using Commit.Core;

namespace Commit.Service;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Checked before the settings file is read, so the self test runs even where
        // appsettings.json is missing or unreadable.
        if (args is ["--selftest"])
            return SelfTest.Run(Console.Out, Console.Error);
        // Every other form reads the settings first, so enroll, the loop and even a bad usage line
        // all need the file and its Commit section.
        var options = LoadOptions(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var service = new ServiceRunner(options, WindowsHost.DataDirectory);
        switch (args)
        {
            // Exit codes: 0 when enrolled, 1 when the API, transport or decoding fails, 2 for any
            // other argument list; other exception types are not caught here.
            case ["enroll", var code, var name]:
                try
                {
                    Console.WriteLine("enrolled as device " + (await service.Client.EnrollAsync(code, name)).DeviceId);
                    return 0;
                }
                catch (Exception e) when (e is ApiException or TransportException or DecodingException)
                {
                    Console.Error.WriteLine("enrollment failed: " + e.Message);
                    return 1;
                }
            case []:
                return await service.RunAsync();
            default:
                Console.Error.WriteLine("usage: Commit.Service [--selftest | enroll CODE NAME]");
                return 2;
        }
    }

    /// <summary>The "Commit" section of the settings file, under the CommitOptions names.</summary>
    public static CommitOptions LoadOptions(string path) =>
        JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("Commit").Deserialize<CommitOptions>() ?? new();
}

/// <summary>
/// Joins the client, the engine, the DNS filter and the updater, and answers what the control pipe asks.
/// One tick or update runs at a time.
/// </summary>
public sealed class ServiceRunner
{
    /// <summary>
    /// The loop waits this long after each tick ends, so ticks start about a minute plus the tick's
    /// own time apart.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);

    private readonly CommitOptions options;
    private readonly string dataDirectory;
    private readonly string installDirectory;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// One permit: the loop and the pipe's tick and update commands all wait here, so an update
    /// never runs during a tick and two ticks never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Ctrl+C, SIGTERM or an installed update; it ends the loop's delay, the DNS
    /// filter's receive loop, the pipe's wait and a running update download.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private TickReport? lastReport;
    private DateTimeOffset? lastTickAt;
    private string? update;
    /// <summary>
    /// Set after the first completed tick, so MarkHealthy is called once per process.
    /// </summary>
    private bool healthy;

    public ServiceRunner(CommitOptions options, string dataDirectory)
    {
        this.options = options;
        this.dataDirectory = dataDirectory;
        installDirectory = options.InstallDirectory is { Length: > 0 } directory ? directory : AppContext.BaseDirectory;
        // Empty means not configured: the requests then fail as transport errors and the service idles.
        BaseUrl = Uri.TryCreate(options.ApiBaseUrl, UriKind.Absolute, out var url) ? url : new Uri("http://unconfigured.invalid/");
        Filter = new DnsFilter(options, dataDirectory);
        Join();
    }

    public Uri BaseUrl { get; }
    public ProtectionClient Client { get; private set; }
    public ProtectionEngine Engine { get; private set; }
    public DnsFilter Filter { get; }

    public static void Log(string message) => Console.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");

    public async Task<int> RunAsync()
    {
        // Runs before anything is bound; when the guard reports the previous build restored, the
        // process exits with 1 and no filter or pipe is started.
        if (UpdateGuard.OnStart(dataDirectory, installDirectory, ClientBuild.Number, Log))
        {
            Log("the previous build is back in place; ending so the service manager starts it");
            return 1;
        }
        // Both handlers cancel the default termination and call Stop, so the loop leaves at its
        // next check and the filter is disposed before return.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Stop(); };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; Stop(); });
        Filter.Start(stop.Token);
        var pipe = ControlPipe.ServeAsync(options.PipeName, this, stop.Token);
        // Starting at now makes the first pass, right after the first tick, check for an update
        // when AutoUpdate is on.
        var nextUpdate = DateTimeOffset.UtcNow;
        while (!stop.IsCancellationRequested)
        {
            var report = await TickAsync();
            Log($"tick: enrolled {report.Enrolled}, filter {report.FilterRunning}, sent {report.EventsSent} events"
                + string.Concat(report.Errors.Select(e => "; " + e)));
            if (options.AutoUpdate && DateTimeOffset.UtcNow >= nextUpdate)
            {
                // Advanced before the call, so a failed update also waits 24 hours; an update
                // asked for through the pipe does not move it.
                nextUpdate = DateTimeOffset.UtcNow + UpdateInterval;
                await UpdateAsync();
            }
            // A stop during the wait ends it at once; the swallowed cancel lets the while check
            // end the loop.
            try { await Task.Delay(TickInterval, stop.Token); }
            catch (OperationCanceledException) { }
        }
        // The pipe task ends once its pending wait for a connection is cancelled; answers already
        // under way are not awaited.
        await pipe;
        Filter.Dispose();
        return 0;
    }

    public void Stop() => stop.Cancel();

    // The client reads the state file once, so an unenrolled service joins anew before each tick:
    // `enroll` run beside it (as the tray does) is then picked up rather than overwritten.
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Client), nameof(Engine))]
    private void Join()
    {
        ProtectionClient? client = null;
        // The token lambda reads client when a request is made, so it sees the client assigned
        // below; before that, and while unenrolled, it gives null.
        var api = new DeviceApi(new DeviceApiConfiguration(BaseUrl, ClientBuild.Name), new HttpClientTransport(http),
            () => client?.Identity?.DeviceToken);
        client = new ProtectionClient(api, new FileStateStore(Path.Combine(dataDirectory, "state.json")),
            new PinnedKeys(options.PolicyKeys, options.ReleaseKeys, options.UpdateKeys), ClientBuild.Name,
            tokens: new PlainFileTokenStore(Path.Combine(dataDirectory, "device-token")));
        Client = client;
        var cache = new FileBlocklistCache(Path.Combine(dataDirectory, "blocklists"));
        // The host reads Filter.Bound through a delegate, so it sees whether the listen socket is
        // held at each call, not at construction.
        Engine = new ProtectionEngine(client, new RuleSetLoader(api, cache), Filter,
            new EventOutbox(Path.Combine(dataDirectory, "outbox.json")), new WindowsHost(() => Filter.Bound), cache);
    }

    public async Task<TickReport> TickAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (Client.Identity is null)
                Join();
            // If the engine throws, lastReport, lastTickAt and healthy stay as they were and the
            // exception reaches the caller after the gate is released.
            lastReport = await Engine.TickAsync();
            lastTickAt = DateTimeOffset.UtcNow;
            // The first completed tick proves this build runs.
            if (!healthy)
            {
                UpdateGuard.MarkHealthy(dataDirectory, installDirectory, ClientBuild.Number);
                healthy = true;
            }
            return lastReport;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Looks for a newer build and puts it in. Returns null when that worked or there was nothing to do,
    /// else why not; once a build is in place the service is stopped so the new copy starts.
    /// </summary>
    public async Task<string?> UpdateAsync()
    {
        await gate.WaitAsync();
        try
        {
            var manifest = await Client.Api.FetchUpdateManifestAsync(stop.Token);
            if (manifest is null)
            {
                update = "no update offered";
                return null;
            }
            VerifiedUpdate verified;
            try
            {
                // Passed the platform name and this installation's 0 to 99 bucket, which is the
                // same on every check for the same installation id.
                verified = CommitCore.VerifyUpdate(manifest, Client.Keys, OperatingSystem.IsWindows() ? "windows" : "linux",
                    ClientBuild.Number, RolloutBucket(Client.State.InstallationId));
            }
            catch (CoreException e) when (e.Name is "not_newer" or "not_in_rollout" or "no_artifact_for_platform")
            {
                // Only these three core errors mean nothing to do; any other CoreException falls
                // to the outer catch and is reported as a failure.
                update = "up to date (" + e.Name.Replace('_', ' ') + ")";
                return null;
            }
            // Resolved against BaseUrl: a relative path joins the API host, an absolute URL is
            // used as it is.
            var source = new Uri(BaseUrl, verified.Url);
            // The archive takes the last segment of the URL path as its name, e.g. a path ending
            // in /builds/commit-42.zip gives commit-42.zip in the data directory.
            var archive = Path.Combine(dataDirectory, Path.GetFileName(source.AbsolutePath));
            var bytes = await http.GetByteArrayAsync(source, stop.Token);
            // Length and SHA-256 must both match the verified manifest, the hex compared without
            // case; a mismatch throws before anything is written and is returned as the error
            // below.
            if (bytes.LongLength != verified.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(verified.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException($"the download of build {verified.Build} does not match its manifest");
            Directory.CreateDirectory(dataDirectory);
            await File.WriteAllBytesAsync(archive, bytes, stop.Token);
            // When ApplyAsync returns false the method returns null and leaves the update text as
            // it was.
            if (await new UpdateInstaller(installDirectory, dataDirectory, Log).ApplyAsync(verified, archive, stop.Token))
            {
                update = $"build {verified.Build} installed, restarting";
                Stop();
            }
            return null;
        }
        catch (Exception e) when (e is ApiException or TransportException or DecodingException or CoreException
            or UpdateException or HttpRequestException or IOException)
        {
            // The message is kept for the status reply and also returned, so the pipe's update
            // command answers ok false with it.
            update = "update failed: " + e.Message;
            Log(update);
            return update;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>This installation's fixed place in a rollout, 0 to 99.</summary>
    public static uint RolloutBucket(string? installationId) =>
        BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(installationId ?? ""))) % 100;

    /// <summary>The status the tray shows, under its snake_case names.</summary>
    public JsonObject Status()
    {
        // Before the first tick ends, the report fields read as false or null; the policy comes
        // from the client's current state.
        var policy = Client.EffectivePolicy;
        return new JsonObject
        {
            ["ok"] = true,
            ["enrolled"] = Client.Identity is not null,
            ["filter_running"] = lastReport?.FilterRunning ?? false,
            ["lockdown"] = options.ApplyLockdown,
            ["protection_state"] = lastReport?.ProtectionState,
            ["rejected_by_server"] = lastReport?.Unauthenticated ?? false,
            ["errors"] = new JsonArray((lastReport?.Errors ?? []).Select(e => (JsonNode?)e).ToArray()),
            ["committed"] = policy?.Committed ?? false,
            ["locked_until"] = policy?.LockedUntil,
            ["categories"] = new JsonArray((policy?.Categories ?? []).Select(c => (JsonNode?)c).ToArray()),
            ["policy_seq"] = policy?.PolicySeq,
            ["version"] = ClientBuild.Name,
            ["build"] = ClientBuild.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["build_number"] = ClientBuild.Number,
            ["update"] = update,
            ["last_tick_at"] = lastTickAt is { } at ? Rfc3339.Format(at) : null,
        };
    }
}

using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Commit.Client;
using Commit.Core;
using Commit.Service;

namespace Commit.Tests;

/// <summary>Starts the backend stand-in and one service enrolled with it and ticked once.</summary>
public sealed class Backend : IDisposable
{
    /// <summary>
    /// Killed in Dispose, not stopped gracefully.
    /// </summary>
    private readonly Process process;
    public string Url { get; }
    public ServiceRunner Service { get; }
    public TickReport FirstTick { get; }

    public Backend()
    {
        // Walks up from the test output folder until one of its ancestors contains stubs/backend.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "backend"))) root = Path.GetDirectoryName(root)!;
        var folder = Path.Combine(root, "stubs", "backend");
        var dll = Directory.GetFiles(Path.Combine(folder, "bin"), "Backend.dll", SearchOption.AllDirectories).First();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}") { WorkingDirectory = folder, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // Only connection failures, which .Result wraps in an AggregateException, are retried: up
        // to 100 times, 100 ms apart. A non-success status throws at once, and so does the 101st
        // failure.
        for (var i = 0; ; i++)
        {
            try { http.GetAsync(Url + "/.well-known/commit/release.json").Result.EnsureSuccessStatusCode(); break; }
            catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
        }
        Service = NewService();
        Service.Filter.Start(CancellationToken.None);
        Service.Client.EnrollAsync("DEMO-5678", "fixture").Wait();
        FirstTick = Service.TickAsync().Result;
    }

    public ServiceRunner NewService(string? data = null)
    {
        var options = Program.LoadOptions(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        options.ApiBaseUrl = Url;
        // Port 0 gives each runner a free DNS port. The tests call AnswerAsync directly instead of
        // sending packets.
        options.DnsListen = "127.0.0.1:0";
        // A new folder on each call, so runners do not share state. The folder is not removed
        // afterwards.
        data ??= Path.Combine(Path.GetTempPath(), "commit-tests-" + Guid.NewGuid().ToString("N"));
        return new ServiceRunner(options, data);
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

public sealed class ServiceTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task EnrollRefusesAnUnknownCodeAndStoresTheIdentityForAGoodOne()
    {
        var service = backend.NewService();
        var refused = await Assert.ThrowsAsync<ApiException>(() => service.Client.EnrollAsync("NOPE-0000", "box"));
        Assert.Contains("invalid_code", refused.Message);
        var identity = await service.Client.EnrollAsync("DEMO-1234", "box");
        Assert.Equal(identity, service.Client.Identity);
        Assert.NotEmpty(identity.DeviceToken);
    }

    [Fact]
    public void TickAppliesThePolicyAndPublishesItsRulesToTheFilter()
    {
        Assert.True(backend.FirstTick.Enrolled);
        Assert.True(backend.FirstTick.FilterRunning);
        Assert.Empty(backend.FirstTick.Errors);
        Assert.Equal(1, backend.Service.Client.EffectivePolicy?.PolicySeq);
        Assert.Contains("gambling", backend.Service.Client.EffectivePolicy!.Categories);
    }

    [Theory]
    [InlineData("www.casino.test", true)]
    [InlineData("blocked.test", true)]
    [InlineData("allowed.casino.test", false)]
    [InlineData("example.org", false)]
    public async Task DnsFilterRefusesBlockedNamesAndPassesTheRest(string name, bool refused)
    {
        // Byte 3 of a DNS reply holds RCODE in its low four bits, and 5 is REFUSED; a null reply
        // counts as not refused.
        var answer = await backend.Service.Filter.AnswerAsync(Query(name));
        // Passed names go to the upstreams, and the tests configure none, so nothing comes back.
        Assert.Equal(refused, answer is { } reply && (reply[3] & 0x0f) == 5);
    }

    [Fact]
    public async Task ControlPipeAnswersStatusAndRefusesUnknownCommands()
    {
        var status = await ControlPipe.HandleAsync("status", backend.Service);
        Assert.True(status["enrolled"]!.GetValue<bool>());
        Assert.Equal(1, status["policy_seq"]!.GetValue<long>());
        var unknown = await ControlPipe.HandleAsync("bogus", backend.Service);
        Assert.False(unknown["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task UpdateReportsThatNoneIsOffered()
    {
        Assert.Null(await backend.Service.UpdateAsync());
        Assert.Equal("no update offered", backend.Service.Status()["update"]!.GetValue<string>());
    }

    [Fact]
    public void SelfTestPassesOnTheBuiltOutput()
    {
        var output = new StringWriter();
        // The error writer is discarded. Only the exit code and standard output are checked.
        Assert.Equal(0, SelfTest.Run(output, new StringWriter()));
        Assert.DoesNotContain("fail", output.ToString());
    }

    [Fact]
    public void UpdateGuardPutsThePreviousBuildBackOnTheThirdStart()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var install = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(install, "Commit.Service.dll"), "new");
        File.WriteAllText(Path.Combine(install, "Commit.Service.dll.old"), "old");
        UpdateGuard.RecordPending(data, 2);
        // With a pending build 2, the first two starts return false and leave the files alone. The
        // third returns true after putting the .old copy back.
        Assert.False(UpdateGuard.OnStart(data, install, 2, _ => { }));
        Assert.False(UpdateGuard.OnStart(data, install, 2, _ => { }));
        Assert.True(UpdateGuard.OnStart(data, install, 2, _ => { }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Commit.Service.dll")));
    }

    [Fact]
    public async Task EventsRefusedForAnUnknownTokenStayInTheOutbox()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(data, "state.json"),
            """{"identity":{"device_id":"dev_x","installation_id":"i","device_token":"revoked"},"client":{"device_id":"dev_x","installation_id":"i"}}""");
        var service = backend.NewService(data);
        var queued = new CoalescedEvent("blocked", "dns", "gambling", 1, "2026-01-01T00:00:00Z", "2026-01-01T00:05:00Z", 1);
        service.Engine.Outbox.Append([queued]);
        Assert.True((await service.TickAsync()).Unauthenticated);
        Assert.Contains(queued, service.Engine.Outbox.Pending());
    }

    [Fact]
    public async Task UpdateInstallerTakesABuildWhoseSelfTestWritesMoreThanAPipeHolds()
    {
        var install = Directory.CreateTempSubdirectory().FullName;
        // The script writes 100,000 bytes to each of stdout and stderr. It can finish only if the
        // installer drains both streams while it waits. Otherwise the child blocks and the
        // 20-second limit fails the test.
        var archive = Pack(("Commit.Service", "#!/bin/sh\nhead -c 100000 /dev/zero\nhead -c 100000 /dev/zero >&2\n"));
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        Assert.True(await new UpdateInstaller(install, Directory.CreateTempSubdirectory().FullName, _ => { }).ApplyAsync(Build2, archive, limit.Token));
    }

    [Fact]
    public async Task UpdateInstallerPutsTheOldFilesBackWhenTheSwapFailsPartway()
    {
        var install = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(install, "Commit.Service"), "old");
        // A folder where the build has a file: that copy fails after Commit.Service was replaced.
        Directory.CreateDirectory(Path.Combine(install, "lib", "x"));
        var archive = Pack(("Commit.Service", "#!/bin/sh\n"), ("lib/x", "new"));
        var installer = new UpdateInstaller(install, Directory.CreateTempSubdirectory().FullName, _ => { });
        await Assert.ThrowsAsync<UpdateException>(() => installer.ApplyAsync(Build2, archive, CancellationToken.None));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Commit.Service")));
    }

    private static readonly VerifiedUpdate Build2 = new("dev-1", "linux", 2, "b2", "/b2.tar.gz", "00", 1);

    /// <summary>
    /// Writes each file under app/ in a temporary folder. The folder is archived without its own
    /// name, so the entries start with app/. The archive sits next to the folder.
    /// </summary>
    private static string Pack(params (string Path, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(folder, "app", path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        var archive = folder + ".tar.gz";
        using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(folder, gzip, false);
        return archive;
    }

    /// <summary>
    /// The 12-byte header has id 0x1234, the recursion-desired flag and one question. Each label
    /// then gets a length prefix; "blocked.test" becomes 7 "blocked" 4 "test". A zero byte ends the
    /// name, followed by type A (1) and class IN (1).
    /// </summary>
    private static byte[] Query(string name)
    {
        var query = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return query.ToArray();
    }
}

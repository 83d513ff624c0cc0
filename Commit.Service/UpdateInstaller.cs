/*
 * Installs an update archive that has already been downloaded, then tracks whether the installed
 * build comes up. ApplyAsync unpacks the archive into a staging folder for that build under the
 * data directory and finds its single app folder. It runs the executable there with --selftest,
 * and only after that passes copies every file over the install directory, moving each existing
 * file aside under a .old name. It then writes the pending build to update-state.json, which
 * UpdateGuard shares. OnStart counts starts of that build and restores the .old files on the
 * third; MarkHealthy deletes the record and the leftover files.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;

using Commit.Client;
using Commit.Core;

namespace Commit.Service;

/// <summary>
/// Puts a build the client has already verified and downloaded onto this machine.
/// </summary>
/// <remarks>
/// The decision to update is the policy's and is made by the client; this only
/// applies it. The new build goes beside the running one, is started and lets
/// itself be asked, and the process ends only once that answered — so a build
/// that will not start is never put in and never ends the receiver it had not
/// itself replaced. The ending after that is the service manager starting it
/// again; that is what makes "restart the receiver" need no protocol of its own.
/// </remarks>
/// <remarks>
/// Builds an installer.
/// </remarks>
/// <param name="selfTest">
/// Starts a staged build and waits for it to say whether it runs. The one piece
/// that differs between operating systems and versions of the runtime; null
/// where there is nothing to ask.
/// </param>
public sealed class UpdateInstaller(
    string installDirectory,
    string dataDirectory,
    Action<string> log,
    Func<string, CancellationToken, Task<string?>>? selfTest = null)
{
    private readonly string installDirectory = installDirectory;
    private readonly string dataDirectory = dataDirectory;
    private readonly Action<string> log = log;
    /// <summary>
    /// Without an injected test, the process-based StartSelfTestAsync is used; the delegate returns
    /// null for a pass and a reason string for a refusal.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>> selfTest = selfTest ?? StartSelfTestAsync;

    /// <summary>How long a staged build is given to say it runs.</summary>
    private static readonly TimeSpan SelfTestTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// rwxr-xr-x: only the owner may write, everyone may read and run; set on the executable
    /// outside Windows, both in staging and again after the swap.
    /// </summary>
    private const UnixFileMode Executable =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>
    /// The executable the service is run as; on Windows with the ".exe" extension.
    /// </summary>
    public static string ExecutableName =>
        OperatingSystem.IsWindows() ? "Commit.Service.exe" : "Commit.Service";

    /// <summary>The directory unpacked updates are kept in, always under the Data directory.</summary>
    public string StagingRoot => Path.Combine(dataDirectory, "updates");

    /// <summary>
    /// Unpacks the archive, checks it names the executable it must, tries it, and
    /// puts it in. Returns true when the caller should now end the process: the
    /// staged build has been tried and answered that it is running.
    /// </summary>
    public async Task<bool> ApplyAsync(VerifiedUpdate update, string archivePath, CancellationToken cancellationToken)
    {
        // Each build gets its own folder named by its build number in invariant digits, e.g. build
        // 1042 stages to updates/1042 under the data directory.
        var staging = Path.Combine(StagingRoot, update.Build.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Folders left by other builds are removed first.
        ClearStagingExcept(staging);
        // This build's own folder is also emptied, so a retry of the same build unpacks into an
        // empty folder rather than over a half-extracted one.
        Delete(staging);
        Directory.CreateDirectory(staging);
        try
        {
            // From here on a failure leaves by exception, never by a false return, and the finally
            // below still deletes the archive.
            Extract(archivePath, staging);
            var app = AppFolder(staging);
            Prepare(app);
            // With the default test, a cancelled token also ends here, as the refusal "it did not
            // finish".
            var refused = await selfTest(app, cancellationToken).ConfigureAwait(false);
            if (refused is not null)
            {
                throw new UpdateException("the staged build failed its self-test: " + refused);
            }
            // Files in the install directory are touched only after the self-test passed, so a
            // refused build leaves them as they were.
            Swap(app);
            // Written only after every file is copied, with a start count of zero; this record is
            // what makes the next starts count toward a rollback.
            UpdateGuard.RecordPending(dataDirectory, update.Build);
            log($"build {update.Name} is in place; ending this process so the service manager starts it");
            return true;
        }
        finally
        {
            // The archive goes whether the apply worked or not, so a failed apply needs a fresh
            // download; the staging folder stays until the next ApplyAsync clears it.
            TryDelete(archivePath);
        }
    }

    /// <summary>
    /// Unpacks without trusting any name or link inside the archive: the
    /// extractors refuse paths that climb out and links that point out, and the
    /// archive is only used where it was downloaded from a manifest this build
    /// verified.
    /// </summary>
    private static void Extract(string archivePath, string destination)
    {
        try
        {
            // Only the extension decides the format: any name not ending in .zip is read as a
            // gzip-compressed tar.
            if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(archivePath, destination, overwriteFiles: true);
            }
            else
            {
                using var file = File.OpenRead(archivePath);
                using var gzip = new GZipStream(file, CompressionMode.Decompress);
                TarFile.ExtractToDirectory(gzip, destination, overwriteFiles: true);
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Unpacking errors become UpdateException, so a bad download surfaces as one exception
            // type; other exception types pass through unchanged.
            throw new UpdateException("could not unpack the download: " + e.Message, e);
        }
    }

    /// <summary>
    /// Finds the folder holding the program under the unpacked root, wherever the
    /// archive put it; refuses an archive that holds more than one app folder,
    /// because two candidates is one archive asking two things.
    /// </summary>
    private static string AppFolder(string staged)
    {
        // Matches folders named exactly app at any depth; Take(2) stops at a second match because
        // two is already a refusal. E.g. pkg/app alone passes, pkg/app with pkg/app/app gives 2
        // and throws, and none gives 0 and throws.
        var candidates = Directory.EnumerateDirectories(staged, "app", SearchOption.AllDirectories).Take(2).ToList();
        return candidates.Count != 1
            ? throw new UpdateException($"the download does not hold exactly one app folder ({candidates.Count} found)")
            : candidates[0];
    }

    private static void Prepare(string app)
    {
        // The executable must sit directly inside the app folder; one in a subfolder does not
        // count.
        var exe = Path.Combine(app, ExecutableName);
        if (!File.Exists(exe))
        {
            throw new UpdateException("the download has no " + ExecutableName);
        }
        if (!OperatingSystem.IsWindows())
        {
            // An archive does not carry the bit; the service would restart as a file it cannot run.
            File.SetUnixFileMode(exe, Executable);
        }
    }

    /// <summary>
    /// Runs the staged build in its own folder until it either answers or does not,
    /// and returns what refused it. Nothing in the install directory is touched,
    /// because every input here is the staging folder, which the archive — wherever
    /// it was downloaded from, this build having checked the manifest — filled.
    /// </summary>
    private static async Task<string?> StartSelfTestAsync(string app, CancellationToken cancellationToken)
    {
        // The child runs from staging with --selftest and staging as its working directory, and
        // passes or fails by its exit code alone.
        var exe = Path.Combine(app, ExecutableName);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(exe, "--selftest")
            {
                WorkingDirectory = app,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        try
        {
            process.Start();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A start failure comes back as a refusal string rather than an exception, and
            // ApplyAsync turns it into its own UpdateException.
            return "it would not start: " + e.Message;
        }
        // Both streams are drained while the child runs, so output beyond a pipe's buffer cannot
        // block it; stdout is not kept.
        _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderrText = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // One token carries both the caller's cancellation and the 60-second limit, so either
        // lands in the same catch and reports "it did not finish".
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(SelfTestTimeout);
        try
        {
            await process.WaitForExitAsync(timer.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed, so helpers the build spawned do not stay running;
            // InvalidOperationException here means the process had already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return "it did not finish";
        }
        if (process.ExitCode == 0)
        {
            return null;
        }
        var stderr = (await stderrText.ConfigureAwait(false)).Trim();
        // E.g. exit code 3 with stderr "bad config" gives "exit 3 bad config"; with empty stderr
        // the trailing space is trimmed, leaving "exit 3".
        return $"exit {process.ExitCode} {stderr}".Trim();
    }

    private void Swap(string app)
    {
        Directory.CreateDirectory(this.installDirectory);
        // Each file is put in behind its old one under the name ".old", which is what
        // lets UpdateGuard put it back; a running file is renamed rather than
        // overwritten, which both platforms allow.
        var copied = 0;
        // Relative paths are kept, so app/lib/x.dll lands at lib/x.dll under the install
        // directory; files that exist only in the install directory are left alone.
        foreach (var source in Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(app, source);
            var target = Path.Combine(this.installDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                if (File.Exists(target))
                {
                    // A .old from an earlier update is dropped first so File.Move, which does not
                    // overwrite, can take the name; each file keeps at most one previous version.
                    var old = target + ".old";
                    TryDelete(old);
                    File.Move(target, old);
                }
                // A file new to this build gets no .old partner, so a rollback leaves it in place.
                File.Copy(source, target, overwrite: true);
                if (!OperatingSystem.IsWindows() && Path.GetFileName(target) == ExecutableName)
                {
                    File.SetUnixFileMode(target, Executable);
                }
                // Counts finished files, so the failure message tells how far the swap got.
                copied++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // No pending record is written for a swap that failed, so files already put in
                // are moved back from their ".old" pair here. Saying which file refused is the
                // whole usefulness of this message.
                UpdateGuard.RollBack(this.installDirectory, log);
                throw new UpdateException($"could not replace {relative} after {copied} files: {e.Message}", e);
            }
        }
        log($"replaced {copied} files in {this.installDirectory}");
    }

    /// <summary>
    /// Removes unpacked updates from earlier tries.
    /// </summary>
    private void ClearStagingExcept(string keep)
    {
        if (!Directory.Exists(StagingRoot))
        {
            return;
        }
        foreach (var directory in Directory.EnumerateDirectories(StagingRoot))
        {
            // Full paths are compared, so a keep path written differently still matches its
            // folder.
            if (!string.Equals(Path.GetFullPath(directory), Path.GetFullPath(keep), StringComparison.Ordinal))
            {
                Delete(directory);
            }
        }
    }

    private static void Delete(string directory)
    {
        // Failures are ignored, so a leftover folder that cannot be removed does not stop the
        // update.
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, and IO or access errors are ignored here.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Makes a new build prove itself, or puts its predecessor back.
/// </summary>
/// <remarks>
/// The service manager starts whatever installed build it recorded, and nothing
/// in this code could prove one works before it is started. So the check has to
/// happen once it is running: the freshly installed files are renamed behind
/// their old ones rather than deleted, the build's number is written down before
/// its first tick, and a tick at that build clears both. A build that keeps
/// failing to complete a tick is found on a later start and replaced by its
/// predecessor.
/// </remarks>
public static class UpdateGuard
{
    /// <summary>How many starts a build gets to come up before the one before it is restored.</summary>
    private const int StartsBeforeRollback = 3;

    /// <summary>
    /// Shared by RecordPending, OnStart and MarkHealthy: one JSON object holding the pending build
    /// and its start count.
    /// </summary>
    private static string StatePath(string dataDirectory) =>
        Path.Combine(dataDirectory, "update-state.json");

    /// <summary>The build about to run, and that it has not yet finished a cycle.</summary>
    public static void RecordPending(string dataDirectory, long build)
    {
        var value = new System.Text.Json.Nodes.JsonObject
        {
            ["pending"] = build,
            ["starts"] = 0,
        };
        AtomicFile.Write(StatePath(dataDirectory), value.ToJsonString());
    }

    /// <summary>
    /// Says where the build is. Returns true when a previous build was restored,
    /// so the caller can say so; either way the question is asked once per start.
    /// </summary>
    public static bool OnStart(string dataDirectory, string installDirectory, long currentBuild, Action<string> log)
    {
        var record = Read(dataDirectory);
        // No record means no build is under test, so leftover .old and .failed files are deleted,
        // including the .failed files a rollback leaves for the restored build's first start.
        if (record is null)
        {
            CleanUp(installDirectory);
            return false;
        }
        var (pending, starts) = record.Value;
        if (pending != currentBuild)
        {
            // A build other than the one recorded: either the publish already went
            // ahead of this file on disk, or the record is old. Either way the files
            // here are what is running and nothing is being proven.
            Clear(dataDirectory);
            CleanUp(installDirectory);
            return false;
        }
        // E.g. after RecordPending writes 0, the first start writes 1 and the second writes 2; the
        // third reaches 3 and rolls back.
        starts += 1;
        if (starts < StartsBeforeRollback)
        {
            AtomicFile.Write(StatePath(dataDirectory),
                new System.Text.Json.Nodes.JsonObject { ["pending"] = pending, ["starts"] = starts }.ToJsonString());
            return false;
        }
        log($"build {pending} has started {starts} times without completing a tick; putting the previous build back");
        // The record is cleared before restoring, so the restored build starts with no record and
        // its first OnStart cleans up.
        Clear(dataDirectory);
        // False when no .old file could be moved back, e.g. when the install directory held none.
        return RollBack(installDirectory, log);
    }

    /// <summary>The new build has completed a tick and is what this machine runs.</summary>
    public static void MarkHealthy(string dataDirectory, string installDirectory, long currentBuild)
    {
        var record = Read(dataDirectory);
        // Only a record for this very build is cleared; a record for another build is left for
        // OnStart.
        if (record is not null && record.Value.Pending == currentBuild)
        {
            Clear(dataDirectory);
            CleanUp(installDirectory);
        }
    }

    /// <summary>
    /// Puts each replaced file back: the installed file, the build's file, is set
    /// aside under the name ".failed" and the predecessor's is moved into place. Done one
    /// file at a time because a file the new build ships for the first time has no
    /// predecessor, and is simply left.
    /// </summary>
    internal static bool RollBack(string installDirectory, Action<string> log)
    {
        var restored = 0;
        foreach (var old in Directory.EnumerateFiles(installDirectory, "*.old", SearchOption.AllDirectories))
        {
            // Strips the suffix: lib/x.dll.old pairs with lib/x.dll.
            var original = old[..^".old".Length];
            try
            {
                if (File.Exists(original))
                {
                    // Kept rather than deleted, as a record of the build that did not start.
                    var failed = original + ".failed";
                    if (File.Exists(failed))
                    {
                        // File.Move does not overwrite, so a .failed from an earlier rollback is
                        // removed first.
                        File.Delete(failed);
                    }
                    File.Move(original, failed);
                }
                File.Move(old, original);
                restored++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // One file failing does not stop the rest; it is simply left out of the count.
                log("could not put " + Path.GetFileName(original) + " back: " + e.Message);
            }
        }
        log($"restored {restored} files");
        return restored > 0;
    }

    /// <summary>
    /// Removes the ".old" files once the new build is proven, and any ".failed"
    /// left by a rollback before this one.
    /// </summary>
    private static void CleanUp(string installDirectory)
    {
        if (!Directory.Exists(installDirectory))
        {
            return;
        }
        // Covers both patterns in every subfolder; a file that cannot be deleted stays and is
        // tried again on the next call.
        foreach (var pattern in new[] { "*.old", "*.failed" })
        foreach (var file in Directory.EnumerateFiles(installDirectory, pattern, SearchOption.AllDirectories))
        {
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The build being watched and how often it has started, read from the file; null when there is none.</summary>
    private static (long Pending, int Starts)? Read(string dataDirectory)
    {
        try
        {
            // Null when the file is missing (FileNotFoundException is an IOException), is not a
            // JSON object, or lacks pending; a non-numeric pending ends in the catch, also as
            // null, while a missing starts reads as 0.
            if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(StatePath(dataDirectory)))
                    is not System.Text.Json.Nodes.JsonObject node ||
                node["pending"]?.GetValue<long>() is not { } pending)
            {
                return null;
            }
            return (pending, node["starts"]?.GetValue<int>() ?? 0);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    private static void Clear(string dataDirectory)
    {
        // Deleting a record that is not there is not an error.
        try { File.Delete(StatePath(dataDirectory)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

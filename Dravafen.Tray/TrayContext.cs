using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Dravafen.Tray;

/// <summary>
/// The tray application. It shows the state the service reports over the
/// named pipe and passes the user's requests on to the service.
/// </summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon icon = new();
    private readonly Control synchronize = new() { Visible = false };
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 5000 };
    private readonly StatusPopup popup;
    private Icon? current;
    private bool quitting;

    // Characters that would leave the quoted argument or be read by cmd.exe.
    private static readonly char[] UnsafeArgumentCharacters = { '"', '&', '|', '<', '>', '^', '%', '!', '(', ')', '\\', '\r', '\n' };

    public TrayContext(EventWaitHandle? quitRequested = null)
    {
        popup = new StatusPopup(this);

        if (quitRequested is not null)
            ThreadPool.RegisterWaitForSingleObject(quitRequested, (_, _) =>
                                                   {
                                                       // The wait fires on a thread-pool thread, so the
                                                       // quit is marshalled onto the interface thread
                                                       // through the hidden control. If the control is
                                                       // already gone, there is nothing left to quit.
                                                       try { synchronize.BeginInvoke(Quit); }
                                                       catch (InvalidOperationException) { /* already disposed */ }
                                                   },
                                                   null, Timeout.Infinite, executeOnlyOnce: true);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Check now", null, (_, _) => TickAsync());
        menu.Items.Add("Check for updates", null, (_, _) => CheckForUpdatesAsync());
        menu.Items.Add("Dashboard", null, (_, _) => OpenDashboard());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        icon.ContextMenuStrip = menu;
        icon.Text = "Dravafen";
        icon.MouseClick += (_, e) =>
                           {
                               if (e.Button == MouseButtons.Left)
                                   popup.Toggle();
                           };
        icon.Visible = true;

        // Creating the handle is what enables BeginInvoke across threads, and
        // that is how the quit request lands on the interface thread.
        _ = synchronize.Handle;

        RegisterAtLogin();
        poll.Tick += (_, _) => RefreshAsync();
        poll.Start();
        RefreshAsync();
    }

    /// <summary>The last status the service reported, or null when none was read.</summary>
    public ServiceStatus? Status { get; private set; }

    public bool Installed => File.Exists(InstalledService);

    /// <summary>Reply to the service found on the other end of the pipe.</summary>
    public PipeOutcome Pipe { get; private set; } = PipeOutcome.NotRunning;

    public string? ErrorText { get; private set; }

    public DateTimeOffset? EnrolledAt { get; private set; }

    public string Headline
    {
        get
        {
            if (!Installed)
                return "Not installed";
            // Named before the status itself, because this is the one state
            // the pipe will not say anything about.
            if (Pipe == PipeOutcome.AccessDenied)
                return "Service needs an update";
            var status = Status;
            if (status is null)
                return "Service not responding";
            if (!status.Enrolled)
                return "Not enrolled";
            if (!status.FilterRunning)
                return "Not blocking";
            if (!status.Lockdown)
                return "Blocking, but the DNS lockdown is off";
            // Unknown or absent protection states fall back to the rejected flag and then the
            // error list; an empty list reads as protected.
            return status.ProtectionState switch
                   {
                       "protected" => "Protected",
                       "degraded" => "Protected, with gaps",
                       "disabled" => "Protection disabled",
                       _ => status.RejectedByServer ? "Removed from the account, still blocking"
                       : status.Errors.Count == 0 ? "Protected"
                       : "Offline, still blocking",
                   };
        }
    }

    public ShieldState Shield
    {
        get
        {
            var status = Status;
            // Off covers every state in which nothing is being blocked. It is checked first, so
            // later checks may assume an enrolled service with its filter running.
            if (!Installed || status is null || !status.Enrolled || !status.FilterRunning)
                return ShieldState.Off;
            // A disabled state or the lockdown being off outranks degraded or rejected, so the
            // worse state decides the colour.
            if (status.ProtectionState == "disabled" || !status.Lockdown)
                return ShieldState.Alert;
            if (status.RejectedByServer || status.ProtectionState == "degraded")
                return ShieldState.Warning;
            return ShieldState.Protected;
        }
    }

    public string? CommitmentLine
    {
        get
        {
            var status = Status;
            if (status is null || !status.Enrolled)
                return null;
            // A commitment is shown only when it carries an end time; committed without one reads
            // the same as not committed.
            if (status.Committed && status.LockedUntil is { } until)
                return "Committed until " + until.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm",
                    System.Globalization.CultureInfo.CurrentCulture);
            return status.Categories.Count == 0 ? "No categories blocked" : "Blocking without a commitment";
        }
    }

    public string? CategoriesLine
    {
        get
        {
            var status = Status;
            if (status is null || status.Categories.Count == 0)
                return null;
            // Category identifiers use underscores, so "adult_content" shows as "adult content".
            return "Blocking: " + string.Join(", ", status.Categories.Select(c => c.Replace('_', ' ')));
        }
    }

    public IReadOnlyList<string> Diagnostics
    {
        get
        {
            var lines = new List<string>
            {
                "Blocking at the resolver, service " + (Installed ? "installed" : "not installed") + ", app build " + OwnBuild,
            };
            if (Pipe == PipeOutcome.AccessDenied)
                lines.Add("The installed service admits administrators only (an older build)");
            if (Status is { } status)
            {
                lines.Add($"Policy {status.PolicySeq?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}, service {status.Version ?? "?"} build {status.Build ?? "?"}");
                lines.Add("DNS lockdown " + (status.Lockdown ? "on" : "off"));
                if (status.Update is { Length: > 0 } update)
                    lines.Add("Updates: " + update);
                if (status.LastTickAt is { } at)
                    lines.Add("Last check " + at.ToLocalTime().ToString("HH:mm",
                        System.Globalization.CultureInfo.CurrentCulture));
                lines.AddRange(status.Errors);
            }
            return lines;
        }
    }

    public async Task RefreshAsync()
    {
        (Status, Pipe) = await ControlPipeClient.StatusAsync();

        // When another copy is installed with a different release and there is no install script
        // here, this copy gives way before drawing anything, so two trays never show at once.
        if (InstalledCopyIsNewer)
        {
            HandOverToInstalledCopy();
            return;
        }

        // The new icon is set before the old one is disposed, so the tray never holds a disposed
        // handle.
        var next = ShieldIcon.Draw(Shield, 32);
        icon.Icon = next;
        current?.Dispose();
        current = next;
        // The tray tooltip text is limited to 63 characters, so a long headline falls back to the
        // bare name rather than being cut off.
        icon.Text = ("Dravafen: " + Headline).Length <= 63
            ? "Dravafen: " + Headline
            : "Dravafen";

        popup.Render();
    }

    public bool Busy { get; private set; }

    /// <summary>
    /// Asks the service to look for a newer release now. This is a request to
    /// the service, not a job done here.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        // Busy is shared with ticks and installs, so only one request to the service runs at a
        // time; extra clicks are dropped, not queued.
        if (Busy)
            return;
        Busy = true;
        ErrorText = null;
        popup.Render();
        try
        {
            // The long timeout allows the service to download and apply a release before it
            // replies.
            var reply = await ControlPipeClient.SendAsync("update", TimeSpan.FromMinutes(20));
            // A missing or false "ok" counts as failure, and a missing error text falls back to a
            // generic message.
            if (reply["ok"]?.GetValue<bool>() != true)
                ErrorText = reply["error"]?.GetValue<string>() ?? "The service did not answer.";
        }
        catch (Exception e) when (e is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            // The pipe's own state already says what this machine can do;
            // repeating it here reads as a second explanation of the same one.
            ErrorText = null;
        }
        finally
        {
            Busy = false;
        }
        await RefreshAsync();
    }

    public async Task TickAsync()
    {
        if (Busy)
            return;
        Busy = true;
        popup.Render();
        try
        {
            await ControlPipeClient.SendAsync("tick", TimeSpan.FromSeconds(20));
        }
        catch (Exception e) when (e is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            ErrorText = "The service did not answer.";
        }
        finally
        {
            Busy = false;
        }
        await RefreshAsync();
    }

    /// <summary>True when the setup modal is shown: nothing installed yet, an update the install script can apply, or a pipe that did not answer properly.</summary>
    public bool NeedsInstaller => !Installed || UpdateAvailable || Pipe != PipeOutcome.Ok;

    /// <summary>
    /// Installs the service and, when a code comes with it, enrolls this
    /// machine in the same elevated step, so there is one consent prompt
    /// rather than two.
    /// </summary>
    public async Task InstallAndEnrollAsync(string code, string name)
    {
        if (Busy)
            return;
        code = code.Trim();
        // This is read once before anything runs, so the same decision drives both the early
        // return and the choice between install and enroll.
        var needsInstaller = NeedsInstaller;
        // Nothing typed and nothing to install leaves nothing to do.
        if (code.Length == 0 && !needsInstaller)
            return;

        // Any such character is refused outright rather than stripped, since a code changed in
        // silence would only fail later with a less helpful message.
        if (code.IndexOfAny(UnsafeArgumentCharacters) >= 0)
        {
            ErrorText = "That code is not valid. Get a fresh code from your dashboard's Devices page.";
            popup.Render();
            return;
        }
        // The name is placed in quotes on the command line. Removing quotes and trailing
        // backslashes stops it from closing the quote or escaping the closing quote.
        name = (name ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');

        Busy = true;
        ErrorText = null;
        popup.Render();
        try
        {
            // Installing or replacing runs the install script beside this
            // copy; otherwise enrolling with the installed service is the
            // whole job.
            ProcessStartInfo start;
            if (needsInstaller)
            {
                if (InstallerPath is not { } path)
                {
                    ErrorText = "The Dravafen service is not installed. Run Dravafen-setup.exe from dravafen.com/download; it installs the service and starts this app for you.";
                    return;
                }
                // The code was already checked against every character that could close a quote or
                // reach cmd.exe, so wrapping it in quotes here keeps it one argument. The outer
                // pair of quotes is the one cmd strips under /c, which leaves the quoted path and
                // the quoted code intact.
                start = new ProcessStartInfo("cmd.exe", $"/c \"\"{path}\" \"{code}\" quiet\"")
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            WindowStyle = ProcessWindowStyle.Minimized,
                        };
            }
            else
            {
                start = new ProcessStartInfo(InstalledService, $"enroll \"{code}\" \"{name}\"")
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };
            }

            using var process = Process.Start(start);
            if (process is null)
            {
                ErrorText = "Could not start the installer.";
                return;
            }
            await process.WaitForExitAsync();
            // Success counts as an enrollment only when a code was given; an install with no code
            // leaves EnrolledAt unchanged.
            if (process.ExitCode == 0 && code.Length > 0)
                EnrolledAt = DateTimeOffset.Now;
            // A failing exit is read as a refused enrollment when a code was given, and as an
            // unfinished install otherwise.
            if (process.ExitCode != 0)
                ErrorText = code.Length > 0
                    ? "Enrollment was refused. Get a fresh code from your dashboard's Devices page; a code works once and for thirty minutes."
                    : "The installation did not finish. Check Event Viewer, Windows Logs, Application.";
        }
        catch (Win32Exception)
        {
            ErrorText = "Cancelled."; // the consent prompt was refused
        }
        finally
        {
            Busy = false;
        }

        // Registering runs before the hand-over so the login item names the
        // installed copy; a failure stays in this copy so its message shows.
        RegisterAtLogin();
        await RefreshAsync();
        if (ErrorText is null)
            HandOverToInstalledCopy();
    }

    /// <summary>The install script in the folder above this copy, or null when there is none.</summary>
    public static string? InstallerPath
    {
        get
        {
            // Trimming the trailing separator first makes GetDirectoryName give the parent folder
            // rather than the base directory itself.
            var parent = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var script = parent is null ? null : Path.Combine(parent, "install.cmd");
            return script is not null && File.Exists(script) ? script : null;
        }
    }

    /// <summary>True when the install script beside this copy can replace the installed service: the service refuses this build, or it reports an older build than this one.</summary>
    public bool UpdateAvailable => Installed && InstallerPath is not null
        && (Pipe == PipeOutcome.AccessDenied || Status is { } status && status.BuildNumber < OwnBuildNumber);

    /// <summary>True when no install script sits beside this copy and the installed tray carries a different release.</summary>
    private bool InstalledCopyIsNewer
    {
        get
        {
            if (InstallerPath is not null || !File.Exists(InstalledTray))
                return false;
            try
            {
                // Any release that differs counts, not only a newer one; a file without a product
                // version counts as no difference.
                return FileVersionInfo.GetVersionInfo(InstalledTray).ProductVersion is { } version && version != OwnBuild;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }
    }

    public static readonly string InstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dravafen");
    public static readonly string InstalledService = Path.Combine(InstallDirectory, "Commit.Service.exe");
    public static readonly string InstalledTray = Path.Combine(InstallDirectory, "Dravafen.exe");

    /// <summary>The release this copy of the application carries, as written into the assembly at build time.</summary>
    public static string OwnBuild { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";

    /// <summary>The build number stamped into this assembly as metadata, or zero when there is none.</summary>
    public static long OwnBuildNumber { get; } =
        long.TryParse(Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
                          .FirstOrDefault(a => a.Key == "CommitBuild")?.Value,
                      System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture,
                      out var number)
            ? number
            : 0;

    public const string DashboardUrl = "https://dravafen.com/dashboard";

    public void Quit()
    {
        if (quitting)
            return;
        quitting = true;
        poll.Stop();
        icon.Visible = false;
        icon.Dispose();
        current?.Dispose();
        synchronize.Dispose();
        // end the application context, not the process: the caller still owns
        // the single-instance lock and disposes it on the way out
        ExitThread();
    }

    /// <summary>
    /// Starts the installed copy and lets this one go.
    /// </summary>
    private void HandOverToInstalledCopy()
    {
        // Once this copy is the installed one there is nowhere else to go;
        // starting it again would turn an unchanged file into a loop.
        var here = Environment.ProcessPath;
        var isInstalledCopy = here is not null
            && string.Equals(Path.GetFullPath(here), Path.GetFullPath(InstalledTray), StringComparison.OrdinalIgnoreCase);
        // Running as the installed copy with nothing newer means there is nothing to hand over to;
        // without this check the installed tray would start itself again and again.
        if (here is null || !File.Exists(InstalledTray) || (isInstalledCopy && !InstalledCopyIsNewer))
            return;
        try
        {
            // Quit runs before the new process starts, so the poll timer stops and the icon leaves
            // the tray before the installed copy adds its own.
            Quit();
            Process.Start(new ProcessStartInfo(InstalledTray) { UseShellExecute = true, WorkingDirectory = InstallDirectory });
        }
        catch (Win32Exception)
        {
            // The installed copy could not be started.
        }
    }

    public static void OpenDashboard()
    {
        try
        {
            Process.Start(new ProcessStartInfo(DashboardUrl) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // no handler registered for https
        }
    }

    private static void RegisterAtLogin()
    {
        try
        {
            // Names the installed copy when there is one, this one otherwise.
            var path = File.Exists(InstalledTray) ? InstalledTray : Environment.ProcessPath;
            if (path is null)
                return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // The path is quoted because Program Files contains a space.
            key.SetValue("Dravafen", $"\"{path}\"");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Missing autostart is not worth stopping the app for.
        }
    }
}

public enum ShieldState
{
    Off,
    Protected,
    Warning,
    Alert,
}

/// <summary>What came back from the pipe, apart from the status inside it.</summary>
public enum PipeOutcome
{
    /// <summary>The service answered and its status was read.</summary>
    Ok,
    /// <summary>The service is there but refused this caller.</summary>
    AccessDenied,
    /// <summary>No service answered on the pipe.</summary>
    NotRunning,
    /// <summary>Something answered, but not with a status.</summary>
    Malformed,
}

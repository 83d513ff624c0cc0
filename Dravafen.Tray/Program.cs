using System.Diagnostics;

namespace Dravafen.Tray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // One tray per session. The named event is also how the installer, or another copy,
        // asks the running tray to quit; a second start finds it taken and steps aside.
        using var quitRequested = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Dravafen.Tray.Quit", out var first);
        if (!first)
            return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext(quitRequested));
    }
}

/// <summary>What TrayContext uses from newer runtimes that .NET Framework 4.8 does not have.</summary>
internal static class Polyfills
{
    extension(Environment)
    {
        public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
    }

    public static Task WaitForExitAsync(this Process process)
    {
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult(true);
        if (process.HasExited)
            exited.TrySetResult(true);
        return exited.Task;
    }
}

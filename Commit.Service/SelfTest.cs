/*
 * Runs an ordered list of installation checks, writing "ok" and the name of each passing check to
 * output. The first exception ends the run: its type and message go to error and the result is 1.
 * Checks is a lazy iterator, so a check is created only when Run reaches it, and no check after a
 * failure runs. After all pass, the client build is printed and 0 returned.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Commit.Client;
using Commit.Core;

namespace Commit.Service;

/// <summary>
/// Self-test checks for the installed service. They run in order and stop at
/// the first failure with a non-zero result, so that a broken installation
/// fails loudly.
/// </summary>
public static class SelfTest
{
    public static int Run(TextWriter output, TextWriter error)
    {
        foreach (var (name, action) in Checks())
        {
            try
            {
                action();
                output.WriteLine("ok   " + name);
            }
            catch (Exception ex)
            {
                error.WriteLine($"fail {name}: {ex.GetType().Name} {ex.Message}");
                return 1;
            }
        }

        output.WriteLine($"ok   build {ClientBuild.Number} ({ClientBuild.Name})");
        return 0;
    }

    private static IEnumerable<(string Name, Action Body)> Checks()
    {
        yield return ("the shared core loads", () =>
        {
            if (string.IsNullOrEmpty(CommitCore.Version)) throw new InvalidOperationException("the core reported no version");
            // The argument works out to 1,209,600; a zero or negative answer counts as a failure.
            if (CommitCore.ClampOfflineRuntime(14L * 24 * 60 * 60) <= 0) throw new InvalidOperationException("the core answered nothing sensible");
        });

        yield return ("the settings parse", () =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            using var stream = File.OpenRead(path);
            var document = JsonDocument.Parse(stream);
            // A missing Commit, ApiBaseUrl or PolicyKeys property makes GetProperty throw, which
            // Run reports like the explicit checks.
            var commit = document.RootElement.GetProperty("Commit");
            var url = commit.GetProperty("ApiBaseUrl").GetString();
            // A null value fails TryCreate and is shown as "missing".
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) throw new InvalidOperationException("ApiBaseUrl is " + (url ?? "missing"));
            if (commit.GetProperty("PolicyKeys").GetArrayLength() == 0) throw new InvalidOperationException("no policy keys");
        });

        yield return ("a socket can be opened", () =>
        {
            // Binding a UDP socket is a cheap proof that the sockets
            // library loads and a usable network stack is present.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system pick a free port, so no fixed port can clash.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        });
    }
}

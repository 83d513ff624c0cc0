/*
 * Sends one command to the service's named pipe and reads back one JSON line, with a short connect
 * wait and a separate bound on the reply. StatusAsync maps the status reply onto ServiceStatus and
 * sorts every failure into a PipeOutcome: access denied, malformed reply, or service not there.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dravafen.Tray;

/// <summary>
/// Talks to the service over its named pipe: one command line out, one JSON
/// line back.
/// </summary>
public static class ControlPipeClient
{
    public const string PipeName = "commit-service";

    /// <summary>
    /// Snake_case matches the names the service's Status writes, so filter_running fills
    /// FilterRunning; build arrives as a string and build_number as a number, matching Build and
    /// BuildNumber.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static async Task<(ServiceStatus?, PipeOutcome)> StatusAsync()
    {
        try
        {
            var reply = await SendAsync("status", TimeSpan.FromSeconds(5));
            return (reply.Deserialize<ServiceStatus>(Options), PipeOutcome.Ok);
        }
        catch (UnauthorizedAccessException)
        {
            return (null, PipeOutcome.AccessDenied);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return (null, PipeOutcome.Malformed);
        }
        catch (Exception e) when (e is IOException or TimeoutException or OperationCanceledException)
        {
            // A missing service surfaces here: ConnectAsync gives up after two seconds with a
            // TimeoutException, and a pipe closed without a line raises an IOException.
            return (null, PipeOutcome.NotRunning);
        }
    }

    public static async Task<JsonNode> SendAsync(string command, TimeSpan timeout)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A service that is there accepts at once, so the wait to connect stays short even when
        // the reply may take long.
        await pipe.ConnectAsync(2000);
        var line = Encoding.UTF8.GetBytes(command + "\n");
        await pipe.WriteAsync(line, 0, line.Length);
        await pipe.FlushAsync();
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        var read = reader.ReadLineAsync();
        // Whichever task finishes first decides; with the 5-second status bound, a slower reply
        // becomes a TimeoutException and so NotRunning.
        if (await Task.WhenAny(read, Task.Delay(timeout)) != read)
            throw new TimeoutException("The service did not answer in time.");
        // A null line means the stream ended before any newline arrived.
        var reply = await read ?? throw new IOException("The service closed the pipe without an answer.");
        return JsonNode.Parse(reply) ?? throw new JsonException("The service answered null.");
    }
}

/// <summary>The service's answer to "status".</summary>
public sealed class ServiceStatus
{
    public bool Enrolled { get; set; }
    public bool FilterRunning { get; set; }
    public bool Lockdown { get; set; }
    public string? ProtectionState { get; set; }
    public bool RejectedByServer { get; set; }
    public List<string> Errors { get; set; } = new();
    public bool Committed { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public List<string> Categories { get; set; } = new();
    public long? PolicySeq { get; set; }
    public string? Version { get; set; }
    public string? Build { get; set; }
    public long BuildNumber { get; set; }
    public string? Update { get; set; }
    public DateTimeOffset? LastTickAt { get; set; }
}

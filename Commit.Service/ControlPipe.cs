/*
 * The local channel the tray talks to. Each connection carries one command line, "status", "tick" or
 * "update", and gets one JSON line back: the status object, or {"ok":true} / {"ok":false,"error":...}.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace Commit.Service;

public static class ControlPipe
{
    public static async Task ServeAsync(string pipeName, ServiceRunner service, CancellationToken stop)
    {
        var pipe = Listen(pipeName);
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(stop);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            // The next instance listens before this one is answered, so a caller right behind is not turned away.
            var connected = pipe;
            pipe = Listen(pipeName);
            _ = AnswerAsync(connected, service);
        }
    }

    private static NamedPipeServerStream Listen(string pipeName) => new(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task AnswerAsync(NamedPipeServerStream pipe, ServiceRunner service)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                var command = (await reader.ReadLineAsync())?.Trim();
                var reply = await HandleAsync(command, service);
                await using var writer = new StreamWriter(pipe, leaveOpen: true);
                await writer.WriteLineAsync(reply.ToJsonString());
            }
            catch (IOException)
            {
                // The tray went away before its answer.
            }
        }
    }

    public static async Task<JsonObject> HandleAsync(string? command, ServiceRunner service)
    {
        switch (command)
        {
            case "status":
                return service.Status();
            case "tick":
                await service.TickAsync();
                return Ok();
            case "update":
                return await service.UpdateAsync() is { } failure ? Error(failure) : Ok();
            default:
                return Error("unknown command " + command);
        }
    }

    private static JsonObject Ok() => new() { ["ok"] = true };

    private static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };
}

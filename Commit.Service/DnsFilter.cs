/*
 * The DNS filter the engine publishes to: a plain UDP resolver on DnsListen. Each query's name is
 * decided with the published rules; a blocked name is answered REFUSED and counted as a "blocked"
 * event, anything else is forwarded to the upstreams in turn and their answer passed back.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Commit.Client;

namespace Commit.Service;

public sealed class DnsFilter : IFilterControl, IDisposable
{
    private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(3);

    private readonly IPEndPoint listen;
    private readonly IReadOnlyList<IPEndPoint> upstreams;
    private readonly EventCoalescer events = new();
    private UdpClient? socket;
    private FilterRules? rules;
    private DateTimeOffset? startedAt;

    public DnsFilter(CommitOptions options, string dataDirectory)
    {
        listen = IPEndPoint.Parse(options.DnsListen);
        // The configured addresses are recorded first, so a later start without them still has them.
        var configured = options.Upstreams.Select(Endpoint).ToList();
        UpstreamRecord.Save(dataDirectory, configured.Select(e => e.Address));
        upstreams = configured.Concat(UpstreamRecord.Load(dataDirectory)).DistinctBy(e => e.ToString()).ToList();
    }

    /// <summary>Whether the listen address is held, which is what "the filter is configured" means here.</summary>
    public bool Bound => socket is not null;

    public IReadOnlyList<IPEndPoint> Upstreams => upstreams;

    private static IPEndPoint Endpoint(string text)
    {
        var endpoint = IPEndPoint.Parse(text);
        if (endpoint.Port == 0) endpoint.Port = 53;
        return endpoint;
    }

    public void Start(CancellationToken stop)
    {
        try
        {
            socket = new UdpClient(listen);
        }
        catch (SocketException e)
        {
            ServiceRunner.Log($"the DNS filter cannot listen on {listen}: {e.Message}");
            return;
        }
        startedAt = DateTimeOffset.UtcNow;
        _ = ServeAsync(socket, stop);
    }

    private async Task ServeAsync(UdpClient server, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult query;
            try { query = await server.ReceiveAsync(stop); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            _ = Task.Run(async () =>
            {
                if (await AnswerAsync(query.Buffer) is { } answer)
                    try { await server.SendAsync(answer, query.RemoteEndPoint); } catch (SocketException) { }
            });
        }
    }

    /// <summary>The reply to one query, or null when it cannot be read or nobody upstream answered.</summary>
    public async Task<byte[]?> AnswerAsync(byte[] query)
    {
        if (Read(query) is not var (question, end)) return null;
        var decision = rules?.Rules.Decide(question.Name) ?? HostDecision.Pass;
        if (decision.IsBlocked)
        {
            events.Record("blocked", "dns", rules?.PolicySeq, DateTimeOffset.UtcNow, decision.Category ?? "custom");
            return Refused(query, end);
        }
        foreach (var upstream in upstreams)
        {
            using var client = new UdpClient(upstream.AddressFamily);
            using var timeout = new CancellationTokenSource(UpstreamTimeout);
            try
            {
                await client.SendAsync(query, upstream, timeout.Token);
                return (await client.ReceiveAsync(timeout.Token)).Buffer;
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException)
            {
                // Try the next one.
            }
        }
        return null;
    }

    /// <summary>The first question of a query and where it ends, or null for anything that is not one.</summary>
    private static (DnsQuestion Question, int End)? Read(byte[] message)
    {
        // 12-byte header, not a response, at least one question; names in queries carry no pointers.
        if (message.Length < 12 || (message[2] & 0x80) != 0 || BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(4)) == 0)
            return null;
        var labels = new List<string>();
        var at = 12;
        while (at < message.Length && message[at] is var length and > 0)
        {
            if (length > 63 || at + 1 + length > message.Length) return null;
            labels.Add(Encoding.ASCII.GetString(message, at + 1, length));
            at += 1 + length;
        }
        if (at + 5 > message.Length) return null;
        return (new DnsQuestion(string.Join('.', labels),
            BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(at + 1)), BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(at + 3))), at + 5);
    }

    /// <summary>The query's header and question turned into a response with RCODE 5 and no records.</summary>
    private static byte[] Refused(byte[] query, int end)
    {
        var answer = query[..end];
        answer[2] = (byte)(0x80 | (query[2] & 0x79));   // QR, the opcode and RD kept
        answer[3] = 0x80 | 5;                             // RA, REFUSED
        BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(4), 1);
        answer.AsSpan(6, 6).Clear();                      // one question, no answer, authority or additional records
        return answer;
    }

    public Task PublishAsync(FilterRules published)
    {
        rules = published;
        return Task.CompletedTask;
    }

    public Task<FilterStatus?> StatusAsync() => Task.FromResult<FilterStatus?>(new FilterStatus(Bound,
        rules?.PolicySeq ?? 0, rules?.BlocklistVersion ?? 0, startedAt is { } at ? Rfc3339.Format(at) : null));

    public Task<IReadOnlyList<CoalescedEvent>> TakeEventsAsync() =>
        Task.FromResult<IReadOnlyList<CoalescedEvent>>(events.Take(DateTimeOffset.UtcNow, false));

    public void Dispose() => socket?.Dispose();
}

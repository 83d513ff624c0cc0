using System.Text.Json;

namespace Commit.Client;

/// <summary>
/// Counts events of the same type, reason, category and policy seq together; a window closes once
/// it is <see cref="Window"/> old, or at once when all are taken.
/// </summary>
public sealed class EventCoalescer
{
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    private readonly Dictionary<(string Type, string Reason, string Category, long? Seq), (DateTimeOffset Start, DateTimeOffset End, int Count)> open = new();

    public void Record(string type, string reason, long? seq, DateTimeOffset now, string category = "")
    {
        lock (gate)
        {
            var key = (type, reason, category, seq);
            open[key] = open.TryGetValue(key, out var window) ? (window.Start, now, window.Count + 1) : (now, now, 1);
        }
    }

    public List<CoalescedEvent> Take(DateTimeOffset now, bool all)
    {
        lock (gate)
        {
            var closed = open.Where(e => all || now - e.Value.Start >= Window).ToList();
            foreach (var e in closed) open.Remove(e.Key);
            return closed.Select(e => new CoalescedEvent(e.Key.Type, e.Key.Reason, e.Key.Category, e.Key.Seq,
                Rfc3339.Format(e.Value.Start), Rfc3339.Format(e.Value.End), e.Value.Count)).ToList();
        }
    }
}

/// <summary>Events waiting for the server, kept in one JSON file so a restart loses none.</summary>
public sealed class EventOutbox(string path)
{
    public void Append(IEnumerable<CoalescedEvent> events)
    {
        var added = events.ToList();
        if (added.Count > 0) Write(Pending().Concat(added));
    }

    public List<CoalescedEvent> Pending() => File.Exists(path)
        ? JsonSerializer.Deserialize<List<CoalescedEvent>>(File.ReadAllText(path), ApiJson.Options) ?? new()
        : new();

    public void RemoveFirst(int count) => Write(Pending().Skip(count));

    private void Write(IEnumerable<CoalescedEvent> events) => AtomicFile.Write(path, JsonSerializer.Serialize(events.ToList(), ApiJson.Options));
}

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The buffer when <see cref="AlteNorSinkOptions.Durable"/> is false, and the place
/// <see cref="FallbackEventBuffer"/> keeps events while the folder cannot be written. Same size
/// and retention rules as the folder; the oldest events go first.
/// </summary>
internal sealed class MemoryEventBuffer(long sizeLimitBytes, TimeSpan retention) : IEventBuffer
{
    private readonly Lock _sync = new();
    private readonly List<(long Number, BufferedEvent Event)> _events = [];
    private long _bytes;
    private long _nextNumber;
    /// <summary>
    /// Events numbered from here wait for the next pass. Never sealed, as inside
    /// FallbackEventBuffer, a lease takes all that is held.
    /// </summary>
    private long _sealedBelow = long.MaxValue;

    public int Count
    {
        get
        {
            using (_sync.EnterScope()) return _events.Count;
        }
    }

    public void Append(BufferedEvent item, DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            _events.Add((_nextNumber++, item));
            _bytes += item.Json.Length + 1;
            while (_bytes > sizeLimitBytes)
            {
                _bytes -= _events[0].Event.Json.Length + 1;
                _events.RemoveAt(0);
            }
        }
    }

    public void Seal()
    {
        using (_sync.EnterScope()) _sealedBelow = _nextNumber;
    }

    public IBufferLease? TryLease(DateTimeOffset now, ISet<string> skip)
    {
        using (_sync.EnterScope())
        {
            var events = _events.Where(e => e.Number < _sealedBelow).Select(e => e.Event).ToList();
            return events.Count == 0 ? null : new Lease(this, events);
        }
    }

    public void Maintain(DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            // In ticks, so that a retention longer than the calendar goes back to its start and not past it.
            var oldest = new DateTime(Math.Max(0, now.UtcTicks - retention.Ticks), DateTimeKind.Utc);
            RemoveWhere(e => e.TimestampUtc < oldest);
        }
    }

    /// <summary>Memory holds nothing for a later process: a crash loses it as an exit does.</summary>
    public void Abandon() { }

    public void Dispose() { }

    private void RemoveWhere(Func<BufferedEvent, bool> predicate)
    {
        _events.RemoveAll(e =>
        {
            if (!predicate(e.Event)) return false;
            _bytes -= e.Event.Json.Length + 1;
            return true;
        });
    }

    private void Remove(IReadOnlyList<BufferedEvent> done)
    {
        var set = new HashSet<BufferedEvent>(done, ReferenceEqualityComparer.Instance);
        using (_sync.EnterScope()) RemoveWhere(set.Contains);
    }

    private sealed class Lease(MemoryEventBuffer owner, List<BufferedEvent> events) : IBufferLease
    {
        public BatchContext? Context => null;

        public IReadOnlyList<BufferedEvent> Events => events;

        public void MarkDone(IReadOnlyList<BufferedEvent> events) => owner.Remove(events);

        public void Dispose() { }
    }
}

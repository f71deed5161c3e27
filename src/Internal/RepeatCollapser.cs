using System;
using System.Collections.Generic;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Which events must leave the client at once and which may wait for their count.
/// </summary>
internal sealed class RepeatCollapser
{
    /// <summary>
    /// Upper bound on open windows; once reached, Start ignores new keys, so their repeats go out
    /// uncounted as ordinary events.
    /// </summary>
    public const int DefaultMaxEntries = 1000;

    private sealed class Entry(DateTimeOffset windowStart, AlteNorEvent first)
    {
        public DateTimeOffset WindowStart { get; } = windowStart;
        public AlteNorEvent First { get; } = first;
        public int Repeats { get; set; }
        /// <summary>
        /// Starts at the first event's own timestamp and only moves forward, so out-of-order
        /// arrivals never pull it back.
        /// </summary>
        public DateTime LatestUtc { get; set; } = first.TimestampUtc;
    }

    private readonly TimeSpan _window;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly int _maxEntries;
    /// <remarks>
    /// The end of the window that ends first.
    /// </remarks>
    private DateTimeOffset _earliestEnd;

    public RepeatCollapser(TimeSpan window, int maxEntries = DefaultMaxEntries)
    {
        _window = window;
        _maxEntries = maxEntries;
        _earliestEnd = DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// A zero or negative window turns collapsing off: TryCount always returns false and Start
    /// keeps nothing.
    /// </summary>
    public bool Enabled => _window > TimeSpan.Zero;

    public int OpenWindows => _entries.Count;

    /// <summary>
    /// Count this event into its window's record: returns false when nothing is open for the key or the window has
    /// run out (first one out, the next to arrive opens a new one). <paramref name="eventTimestampUtc"/> is the
    /// event's own clock, because the record should show when the failure LAST happened.
    /// </summary>
    public bool TryCount(string key, DateTimeOffset now, DateTime eventTimestampUtc)
    {
        // The window is measured on the caller's clock, not the event's; at exactly now - start ==
        // window the window counts as closed.
        if (!Enabled || !_entries.TryGetValue(key, out var entry) || now - entry.WindowStart >= _window)
        {
            return false;
        }

        // Saturates instead of wrapping, so a flood of repeats cannot turn the count negative.
        if (entry.Repeats < int.MaxValue) { entry.Repeats++; }
        if (eventTimestampUtc > entry.LatestUtc) { entry.LatestUtc = eventTimestampUtc; }
        return true;
    }

    /// <summary>
    /// Hold the event as the window's first, to be counted when it repeats. When the map is full, a new key opens no window.
    /// </summary>
    public void Start(string key, DateTimeOffset now, AlteNorEvent first)
    {
        if (!Enabled)
        {
            return;
        }

        // Replacing an existing key is still allowed when the map is full, because it does not
        // grow the map.
        if (_entries.Count >= _maxEntries && !_entries.ContainsKey(key))
        {
            return;
        }
        var deadline = now + _window;
        // Overwrites any older entry for the key, dropping its uncounted repeats, so callers are
        // expected to flush expired windows before starting one again.
        _entries[key] = new Entry(now, first);
        if (deadline < _earliestEnd)
        {
            _earliestEnd = deadline;
        }
    }

    /// <summary>Remove the windows that have closed and return one count record for each that recorded repeats.</summary>
    public List<AlteNorEvent> TakeExpired(DateTimeOffset now)
    {
        var counts = new List<AlteNorEvent>();
        // Fast exit: no window can have closed before the earliest deadline.
        if (_entries.Count == 0 || now < _earliestEnd)
        {
            return counts;
        }

        var earliest = DateTimeOffset.MaxValue;
        List<string>? expired = null;
        // Expired keys are collected and removed after the loop because a Dictionary must not be
        // modified while it is enumerated.
        foreach (var (key, entry) in _entries)
        {
            var deadline = entry.WindowStart + _window;
            if (now >= deadline)
            {
                (expired ??= []).Add(key);
                if (entry.Repeats > 0)
                {
                    counts.Add(CountRecord(entry));
                }
            }
            else if (deadline < earliest)
            {
                earliest = deadline;
            }
        }

        if (expired is not null)
        {
            foreach (var key in expired)
            {
                _entries.Remove(key);
            }
        }

        // Recomputed from the windows that remain; stays MaxValue when all of them closed.
        _earliestEnd = earliest;
        // Records are sorted by their latest occurrence, so downstream order follows time rather
        // than dictionary order.
        counts.Sort((a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return counts;
    }

    /// <summary>Flush and remove everything, for exit paths that will not be around for another window.</summary>
    public List<AlteNorEvent> TakeAll()
    {
        var counts = new List<AlteNorEvent>();
        // Windows that saw no repeat give no record; their first event was already let through
        // when it arrived.
        foreach (var entry in _entries.Values)
        {
            if (entry.Repeats > 0)
            {
                counts.Add(CountRecord(entry));
            }
        }
        _entries.Clear();
        _earliestEnd = DateTimeOffset.MaxValue;
        counts.Sort((a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return counts;
    }

    /// <summary>
    /// The record for a window with repeats: the first occurrence's level, message and stack, a fresh id, the latest occurrence's
    /// time, and the total.
    /// </summary>
    private static AlteNorEvent CountRecord(Entry entry)
    {
        var first = entry.First;
        return new AlteNorEvent
        {
            Id = Guid.NewGuid(),
            TimestampUtc = entry.LatestUtc,
            Level = first.Level,
            Message = first.Message,
            MessageTemplate = first.MessageTemplate,
            SourceContext = first.SourceContext,
            Exception = first.Exception,
            Properties = first.Properties,
            Fingerprint = first.Fingerprint,
            Count = Math.Min(entry.Repeats, 100000),
        };
    }
}

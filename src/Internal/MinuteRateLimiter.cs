namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// At most a number of events a minute. The sink calls every member under its own lock. A limit
/// of zero turns it off.
/// </summary>
internal sealed class MinuteRateLimiter(int maxPerMinute)
{
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    private bool _open;
    private DateTimeOffset _start;
    private int _taken;
    /// <summary>Dropped since the last self-log line.</summary>
    private long _suppressed;

    /// <summary>Only looks; the slot is taken by <see cref="TryTake"/>.</summary>
    public bool HasRoom(DateTimeOffset now) => maxPerMinute <= 0 || !InMinute(now) || _taken < maxPerMinute;

    public bool TryTake(DateTimeOffset now)
    {
        if (maxPerMinute <= 0) return true;

        // A minute starts at the first slot taken after the last one ended.
        Roll(now);
        if (!_open)
        {
            _open = true;
            _start = now;
            _taken = 0;
        }

        if (_taken >= maxPerMinute) return false;
        _taken++;
        return true;
    }

    public void Suppress(int count = 1) => _suppressed += count;

    /// <summary>
    /// Called each pump, and before a new minute starts: a minute that has passed is closed and its
    /// drops reported.
    /// </summary>
    public void Roll(DateTimeOffset now)
    {
        if (!_open || InMinute(now)) return;
        _open = false;
        Report();
    }

    /// <summary>The drops not yet reported, at shutdown or when a minute closes.</summary>
    public void Report()
    {
        if (_suppressed == 0) return;
        SafeSelfLog.WriteLine(
            "AlteNor: {0} event(s) were dropped over the limit of {1} a minute.", _suppressed, maxPerMinute);
        _suppressed = 0;
    }

    // A clock that moved back before the start of the minute leaves it, so a new one starts.
    private bool InMinute(DateTimeOffset now) => _open && now >= _start && now - _start < Minute;
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Whichever buffer the folder allows.
/// </summary>
/// <remarks>
/// <para>
/// Under a limited account the folder cannot be written: AppData may not
/// be granted, or the buffer is redirected to a share the account has no
/// rights on. <see cref="FileEventBuffer"/> alone would count that as a
/// failure of every event, although everything passed the minimum level
/// and the report can still reach the server.
/// </para>
/// <para>
/// When the first event cannot be written, or a write fails later, the
/// buffer moves to memory and is probed again every
/// <see cref="SinkSettings.ScanInterval"/>; when a probe is
/// written and the folder works again, what has been gathered in memory
/// is put into it. The first writing failure is logged once, the returns
/// once again.
/// </para>
/// <para>
/// Still invisible. When the process ends while events were gathered in
/// memory or the folder has not worked, they are lost as before; the
/// self-log line written at the move to memory says so.
/// </para>
/// </remarks>
internal sealed class FallbackEventBuffer : IEventBuffer
{
    /// <summary>
    /// The memory buffer gets the same size limit and retention as the folder, so events gathered
    /// there age out and are cut off under the same rules.
    /// </summary>
    private readonly MemoryEventBuffer _memory;
    private readonly Lock _sync = new();
    private FileEventBuffer _file;
    private readonly TimeSpan _retryInterval;

    /// <summary>
    /// Guarded by _sync. Once it is set, Append skips the folder entirely until TryReturnToDisk has
    /// moved everything in memory back.
    /// </summary>
    private bool _inMemory;
    private DateTimeOffset _nextRetry;

    // The last time anything had to be done. Dispose makes one more
    // attempt with it: what is in memory is otherwise lost although it
    // could still be written.
    private DateTimeOffset _lastSeen;

    /// <summary>
    /// The file buffer is owned from here on and is disposed in Dispose together with the memory
    /// buffer.
    /// </summary>
    public FallbackEventBuffer(
        FileEventBuffer file,
        long sizeLimitBytes,
        TimeSpan retention,
        TimeSpan retryInterval)
    {
        _file = file;
        _retryInterval = retryInterval;
        _memory = new MemoryEventBuffer(sizeLimitBytes, retention);
        _lastSeen = DateTimeOffset.UtcNow;
    }

    public string Folder => _file.Folder;

    public bool IsInMemory
    {
        get
        {
            using (_sync.EnterScope()) return _inMemory;
        }
    }

    public int InMemoryCount => _memory.Count;

    public void Append(BufferedEvent item, DateTimeOffset now)
    {
        // The failure is only recorded under the lock and logged after it is released, so writing
        // to the self-log never holds up other appenders.
        Exception? failure = null;

        using (_sync.EnterScope())
        {
            // Dispose has no time of its own and uses this one for its last attempt.
            _lastSeen = now;

            if (!_inMemory)
            {
                // Any failure of the folder moves the buffer over to
                // memory; the resilience layer must not hear it and count
                // every event as failed.
                try
                {
                    _file.Append(item, now);
                    return;
                }
                catch (Exception e)
                {
                    // Only the Append that switches over to memory reaches this catch; later calls
                    // skip the folder, so the failure is logged once per switch.
                    failure = e;
                    _inMemory = true;
                    // The first probe is a full interval after the failure. For example, a failure
                    // at 10:00:00 with a 30 s interval allows no probe before 10:00:30.
                    _nextRetry = now + _retryInterval;
                }
            }

            // Reached both when already in memory and when the folder write just failed, so the
            // event that failed is not lost.
            _memory.Append(item, now);
        }

        if (failure is not null)
        {
            SafeSelfLog.WriteLine(
                "AlteNor: the buffer folder {0} cannot be written ({1}). Events are kept in memory until it can be, and are lost if the process ends before that.",
                _file.Folder, ExceptionText.Describe(failure));
        }
    }

    public void Seal()
    {
        // A folder that cannot be written has nothing to seal; the events
        // are in memory and will be written next to it.
        try { _file.Seal(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Not taken under _sync. The folder is asked first, and memory only when the folder has no
    /// lease to give or cannot be read.
    /// </summary>
    public IBufferLease? TryLease(DateTimeOffset now, ISet<string> skip)
    {
        // A read error leaves the client with what is in memory; the
        // folder is probed again when the buffer is maintained next.
        IBufferLease? fromDisk = null;

        try { fromDisk = _file.TryLease(now, skip); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        return fromDisk ?? _memory.TryLease(now, skip);
    }

    public void Maintain(DateTimeOffset now)
    {
        // Folder errors are left for the probe below; memory maintenance and the return to disk
        // still run.
        try { _file.Maintain(now); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        _memory.Maintain(now);

        // Runs after memory maintenance, so events past retention are dropped rather than moved
        // into the folder.
        TryReturnToDisk(now);
    }

    public void Abandon()
    {
        // The events are in memory or in a file that when it worked is
        // there for the next start; there is nothing to release apart from
        // the file lock.
        _file.Abandon();
        // Both are abandoned: after a switch, events may sit in either.
        _memory.Abandon();
    }

    /// <summary>
    /// When the process ends: the events into the folder if it still
    /// works and they have not been written further, the rest to whatever
    /// holds them.
    /// </summary>
    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            // Held under the lock, so no Append can add to memory while it is being moved.
            if (_memory.Count > 0)
            {
                try
                {
                    // The probe must succeed before any event is moved; otherwise every event
                    // would fail one by one.
                    _file.Probe(_lastSeen);
                    MoveMemoryToDisk(_lastSeen);
                }
                catch (Exception)
                {
                }
            }
        }

        // Disposed outside the lock and whatever the move above did.
        _file.Dispose();
        _memory.Dispose();
    }

    /// <summary>
    /// When the folder has worked again, what has been gathered in memory
    /// into it.
    /// </summary>
    private void TryReturnToDisk(DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            // Only once per interval.
            _lastSeen = now;

            if (!_inMemory) return;
            // Skips while now lies inside the current interval. A clock moved back before the
            // start of the interval also lets a probe through: with next retry 10:00:30 and
            // interval 30 s, 10:00:20 is skipped but 09:59:50 probes.
            if (now < _nextRetry && now >= _nextRetry - _retryInterval) return;
            // Set before the probe, so a failed probe waits a full interval again.
            _nextRetry = now + _retryInterval;

            try
            {
                _file.Probe(now);
            }
            catch (Exception)
            {
                // Still not. The interval already starts from here.
                return;
            }

            // After a partial move the buffer stays in memory mode; the rest is tried at the next
            // probe, after what was already written.
            if (!MoveMemoryToDisk(now)) return;

            // Cleared only once memory is empty, so new events never land on disk ahead of older
            // ones still in memory.
            _inMemory = false;
        }

        // Logged after the lock is released, once per return.
        SafeSelfLog.WriteLine("AlteNor: the buffer folder {0} works again. Events are written to disk.",
                              _file.Folder);
    }

    /// <summary>
    /// What is in memory into the folder, removing it only when it is
    /// there; otherwise it stays in memory.
    /// </summary>
    private bool MoveMemoryToDisk(DateTimeOffset now)
    {
        // An empty skip set, so nothing in memory is held back from the lease.
        using var lease = _memory.TryLease(now, new HashSet<string>());
        // Nothing to move counts as a complete move.
        if (lease is null) return true;

        var written = new List<BufferedEvent>(lease.Events.Count);
        var complete = true;

        foreach (var e in lease.Events)
        {
            try
            {
                _file.Append(e, now);
                written.Add(e);
            }
            catch (Exception)
            {
                complete = false;
                // Stops at the first failure so the events written keep their order and the rest
                // stays in memory behind them.
                break;
            }
        }

        // Only the events actually in the folder are removed from memory; the others stay in it
        // when the lease ends.
        if (written.Count > 0) lease.MarkDone(written);

        return complete;
    }
}

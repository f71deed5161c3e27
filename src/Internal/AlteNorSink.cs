using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The sink. <see cref="Emit"/> converts and buffers an event on the caller's
/// thread; everything that touches the network or disk runs on one background loop
/// that starts with the sink. <see cref="Dispose"/> and <see cref="DisposeAsync"/>
/// stop the loop, flush what they can and release the buffer.
/// </summary>
internal sealed class AlteNorSink : ILogEventSink, IDisposable, IAsyncDisposable
{
	private readonly SinkSettings _settings;
	private readonly TimeProvider _time;
	private readonly EventScrubber _scrubber;
	private readonly IEventBuffer _buffer;
	private readonly RepeatCollapser _collapser;
	private readonly MinuteRateLimiter _limiter;
	private readonly BatchSender _sender;
	private readonly Shipper _shipper;

	private readonly Lock _gate = new();
	private readonly SemaphoreSlim _pumping = new(1, 1);
	private readonly CancellationTokenSource _shutdown = new();
	private readonly PeriodicTimer? _timer;
	private readonly Task _loop;

	private bool _closed;
	private int _disposed;
	/// <summary>
	/// Per thread, so one thread's nested emit is caught while other threads keep emitting
	/// normally.
	/// </summary>
	[ThreadStatic] private static bool t_emitting;
	private long _nestedReportedTicks;
	private Task? _shutdownWork;
	/// <summary>
	/// Starts true so the first pump ships whatever an earlier process left in the buffer.
	/// </summary>
	private volatile bool _dirty = true;
	private DateTimeOffset _nextScan = DateTimeOffset.MinValue;
	private DateTimeOffset _nextMaintain = DateTimeOffset.MinValue;

	public AlteNorSink(SinkSettings settings, TimeProvider? time = null, bool startLoop = true)
	{
		_settings = settings;
		_time = time ?? TimeProvider.System;
		_scrubber = new EventScrubber(settings.Scrubbers);
		_collapser = new RepeatCollapser(settings.RepeatWindow);
		_limiter = new MinuteRateLimiter(settings.MaxEventsPerMinute);
		_buffer = CreateBuffer(settings);
		_sender = new BatchSender(settings, _time);
		_shipper = new Shipper(settings, _buffer, _sender, _time);

		// Pays the replacers' one-off cost on background threads now, so the first
		// event that is not dropped does not wait for it.
		if (_scrubber.Enabled) AlteNorScrubbers.StartWarmUp();

		if (startLoop)
		{
			_timer = new PeriodicTimer(settings.Period);
			_loop = Task.Run(RunAsync);
		}
		else
		{
			_loop = Task.CompletedTask;
		}
	}

	internal SinkSettings Settings => _settings;
	internal IEventBuffer Buffer => _buffer;
	internal Shipper Shipper => _shipper;

	private static IEventBuffer CreateBuffer(SinkSettings settings)
	{
		if (!settings.Durable) return new MemoryEventBuffer(settings.BufferSizeLimitBytes, settings.RetentionPeriod);

		var folder = BufferFolder.ResolveWritable(settings.BufferPath, settings.KeyId, out var failure, settings.TempRoot);
		if (folder is null)
		{
			SafeSelfLog.WriteLine(
				"AlteNor: no buffer folder can be written ({0}). Events are kept in memory only and are lost when the process ends.",
				failure);
			return new MemoryEventBuffer(settings.BufferSizeLimitBytes, settings.RetentionPeriod);
		}

		if (failure is not null)
		{
			SafeSelfLog.WriteLine(
				"AlteNor: the buffer folder could not be used ({0}); using {1} instead.", failure, folder);
		}

		// One eighth of the total limit, kept between 4 KiB and 256 KiB; for example a 1 MiB limit
		// gives 128 KiB files, and a 16 KiB limit is raised to 4 KiB.
		var fileLimit = Math.Clamp(settings.BufferSizeLimitBytes / 8, 4 * 1024, 256 * 1024);
		var durable = new FileEventBuffer(folder, settings.KeyId, settings.Context,
			settings.BufferSizeLimitBytes, settings.RetentionPeriod, fileLimit);
		// The disk buffer is wrapped so it can fall back to memory when the disk fails.
		return new FallbackEventBuffer(durable, settings.BufferSizeLimitBytes, settings.RetentionPeriod, settings.ScanInterval);
	}

	public void Emit(LogEvent logEvent)
	{
		// After disposal every event is dropped without conversion.
		if (logEvent is null || Volatile.Read(ref _disposed) != 0) return;

		// An event written from inside the sink, or from a library the sink calls
		// (BeforeSend, a scrubber, an exception's own code), would come back into
		// the same lock this thread can already be holding.
		if (t_emitting)
		{
			ReportNestedEmit();
			return;
		}

		t_emitting = true;
		try
		{
			var now = _time.GetUtcNow();
			var draft = EventConverter.Begin(logEvent);

			lock (_gate)
			{
				// Set once shutdown has taken the final repeat counts; an event accepted after
				// that would have no closing record.
				if (_closed) return;

				// Windows that have ended are written first, so an expired window is not counted
				// into by this event.
				WriteEndedWindows(now);
				// A repeat inside an open window only raises its count and is never buffered.
				if (_collapser.TryCount(draft.RepeatKey, now, logEvent.Timestamp.UtcDateTime)) return;

				// No room for a new event this minute: drop it here, without the
				// conversion and scrubbing below.
				if (!_limiter.HasRoom(now))
				{
					_limiter.Suppress();
					return;
				}
			}

			// Off the lock, because this can read an exception's message and a pass
			// over a whole log message, and that should not hold back every other
			// thread. The rate limit above ran first on purpose: an event that is
			// dropped costs nothing here.
			var converted = EventConverter.Complete(
				draft, logEvent, _settings.IncludeProperties, _scrubber.Enabled ? 512 : 0, _scrubber);
			// Scrubbing runs before BeforeSend, so the hook only sees scrubbed data.
			_scrubber.Apply(converted);

			converted = ApplyBeforeSend(converted);
			if (converted is null) return;
			// Limits are applied after BeforeSend, so whatever the hook adds is bounded too.
			ContractLimits.Apply(converted);
			var item = new BufferedEvent(converted.Id, converted.TimestampUtc, AlteNorJson.Serialize(converted));

			lock (_gate)
			{
				if (_closed) return;

				// BeforeSend can be slow (it might look something up). Another
				// thread's repeats may have opened this window meanwhile, and then
				// this event must be counted, not queued again.
				if (_collapser.TryCount(draft.RepeatKey, now, converted.TimestampUtc)) return;

				// HasRoom above only checked; the slot is taken here, so a dropped event never
				// used one.
				if (!_limiter.TryTake(now))
				{
					_limiter.Suppress();
					return;
				}

				_buffer.Append(item, now);
				// The window opens only once the event is buffered, so later repeats are counted
				// against an event that will be sent.
				_collapser.Start(draft.RepeatKey, now, converted);
				_dirty = true;
			}
		}
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: an event could not be buffered: {0}", ExceptionText.Describe(ex));
		}
		finally
		{
			t_emitting = false;
		}
	}

	// Once a minute at most, so a logger that keeps looping back into the sink
	// does not flood the self log.
	private void ReportNestedEmit()
	{
		try
		{
			var now = _time.GetUtcNow().UtcTicks;
			var last = Interlocked.Read(ref _nestedReportedTicks);
			// A clock that moved backwards (now < last) reports again instead of staying quiet.
			if (now >= last && now - last < TimeSpan.TicksPerMinute) return;
			// Only the thread that wins the exchange writes the line; the others return.
			if (Interlocked.CompareExchange(ref _nestedReportedTicks, now, last) != last) return;

			SafeSelfLog.WriteLine(
				"AlteNor: an event was logged from inside the sink (by BeforeSend, a scrubber or an exception's own code, through the same logger) and was dropped; this line is written once a minute at most.");
		}
		catch (Exception)
		{
			// Nowhere left to say it. Dropping it is the point.
		}
	}

	/// <summary>
	/// Runs on the caller's thread, when the event has actually been accepted
	/// (after the rate limit and the repeat window). Null means: drop it. A
	/// throwing hook drops the event as well, after writing it to the self log.
	/// </summary>
	private AlteNorEvent? ApplyBeforeSend(AlteNorEvent evt)
	{
		var hook = _settings.BeforeSend;
		if (hook is null) return evt;

		var originalTimestamp = evt.TimestampUtc;
		var originalId = evt.Id;
		AlteNorEvent? result;
		try
		{
			result = hook(evt);
		}
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: BeforeSend threw and the event was dropped: {0}", ExceptionText.Describe(ex));
			return null;
		}

		// Returning a new instance without filling these in would send year 0001, and an empty id that
		// the service counts as a duplicate of the first such event.
		if (result is not null && result.TimestampUtc == default) result.TimestampUtc = originalTimestamp;
		if (result is not null && result.Id == Guid.Empty) result.Id = originalId;
		return result;
	}

	private void WriteEndedWindows(DateTimeOffset now)
	{
		if (_collapser.OpenWindows == 0) return;
		foreach (var record in _collapser.TakeExpired(now)) WriteCountRecord(record, now);
	}

	/// <summary>
	/// A closing count event at the end of a window. It carries a fresh id, since the
	/// service counts a repeated id as a duplicate.
	/// </summary>
	private void WriteCountRecord(AlteNorEvent record, DateTimeOffset now)
	{
		try
		{
			// Count records share the per-minute budget; when it is spent, all the repeats they
			// stood for are added to the suppressed total.
			if (!_limiter.TryTake(now))
			{
				_limiter.Suppress(record.Count);
				return;
			}
			var bytes = AlteNorJson.Serialize(record);
			_buffer.Append(new BufferedEvent(record.Id, record.TimestampUtc, bytes), now);
			_dirty = true;
		}
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: a repeat count of {0} could not be buffered: {1}", record.Count, ExceptionText.Describe(ex));
		}
	}

	private async Task RunAsync()
	{
		var cancellationToken = _shutdown.Token;
		try
		{
			do
			{
				await PumpSafelyAsync(final: false, cancellationToken).ConfigureAwait(false);
			}
			while (await _timer!.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// One round of housekeeping and shipping. Also called by the tests, which
	/// drive it instead of waiting for the timer.
	/// </summary>
	internal Task PumpAsync(CancellationToken cancellationToken = default) =>
		Volatile.Read(ref _disposed) == 0 ? PumpCoreAsync(false, cancellationToken) : Task.CompletedTask;

	private async Task PumpSafelyAsync(bool final, CancellationToken cancellationToken)
	{
		try
		{
			await PumpCoreAsync(final, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: the shipping loop hit an error and carries on: {0}", ExceptionText.Describe(ex));
		}
	}

	private async Task PumpCoreAsync(bool final, CancellationToken cancellationToken)
	{
		// One pump at a time, whether from the loop, a test or the final flush.
		await _pumping.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var now = _time.GetUtcNow();
			lock (_gate)
			{
				if (!_closed)
				{
					WriteEndedWindows(now);
					_limiter.Roll(now);
				}
			}

			// Also due when the clock jumped back by more than one interval, so the next scan is
			// not postponed far into the future.
			var dueForScan = now >= _nextScan || now < _nextScan - _settings.ScanInterval;
			var dueForMaintain = now >= _nextMaintain || now < _nextMaintain - _settings.ScanInterval;
			// Nothing new and no scan due: skip the round, unless it is the final flush.
			if (!final && !_dirty && !dueForScan) return;

			// Trimming and the temp-file sweep are disk work and do not need the
			// shipping slot, so they run even when that slot is busy or parked.
			if (dueForMaintain)
			{
				_nextMaintain = now + _settings.ScanInterval;
				_buffer.Maintain(now);
			}

			// When the server is parking the batches or the connection is down,
			// scanning more pages only sends more work back to disk. An explicit
			// flush still gets its one attempt.
			if (!_shipper.CanAttempt(now, final)) return;

			// Cleared before shipping, so an event appended during the send sets it again and is
			// not missed.
			_dirty = false;
			_nextScan = now + _settings.ScanInterval;
			var drained = false;
			try
			{
				drained = await _shipper.ShipAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Unless the buffer was fully drained, the next round tries again.
				if (!drained) _dirty = true;
			}
		}
		finally
		{
			_pumping.Release();
		}
	}

	/// <summary>The time closing the sink allows itself in total: the configured limit plus the grace period.</summary>
	private TimeSpan ShutdownLimit => _settings.ShutdownTimeout + _settings.ShutdownMargin;

	public void Dispose()
	{
		try
		{
			// Blocks for at most the shutdown limit; the work keeps running after a timeout.
			if (!BeginShutdown().Wait(ShutdownLimit)) ReportSlowShutdown();
		}
		catch (Exception)
		{
		}
	}

	public async ValueTask DisposeAsync()
	{
		try
		{
			await BeginShutdown().WaitAsync(ShutdownLimit).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			ReportSlowShutdown();
		}
		catch (Exception)
		{
		}
	}

	private Task BeginShutdown()
	{
		// Only the first call starts the shutdown; later calls wait on the same task.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return Volatile.Read(ref _shutdownWork) ?? Task.CompletedTask;

		var work = Task.Run(ShutdownAsync);
		Volatile.Write(ref _shutdownWork, work);
		return work;
	}

	private void ReportSlowShutdown()
	{
		SafeSelfLog.WriteLine(
			"AlteNor: closing the sink took longer than {0} ms and was left to finish on its own. What was not sent stays in the buffer.",
			(long)ShutdownLimit.TotalMilliseconds);
	}

	private async Task ShutdownAsync()
	{
		try
		{
			// A zero or negative timeout cancels at once, which also skips the final pass.
			if (_settings.ShutdownTimeout > TimeSpan.Zero)
				_shutdown.CancelAfter(_settings.ShutdownTimeout);
			else
				_shutdown.Cancel();
			_timer?.Dispose();

			lock (_gate)
			{
				// Closed under the lock, so no emit can append after the last count records.
				_closed = true;
				var now = _time.GetUtcNow();

				// A repeat run that has not ended yet still needs its closing event.
				foreach (var record in _collapser.TakeAll()) WriteCountRecord(record, now);

				_limiter.Report();
			}

			try
			{
				// The loop must finish before the final pass, since both would otherwise compete
				// for the pump slot.
				await _loop.ConfigureAwait(false);
			}
			catch (Exception)
			{
			}

			// A final pass only when the time is actually there.
			if (!_shutdown.IsCancellationRequested)
				await PumpSafelyAsync(final: true, _shutdown.Token).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: error while closing the sink: {0}", ExceptionText.Describe(ex));
		}
		finally
		{
			// What was not sent stays in the buffer. This runs even when the pass
			// above threw, which is when it matters.
			try
			{
				_buffer.Dispose();
				_sender.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Stops the loop and lets go of the buffer without any shutdown work, so that
	/// what is already on disk is picked up again afterwards.
	/// </summary>
	internal void SimulateCrash()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		lock (_gate) _closed = true;
		_shutdown.Cancel();
		_timer?.Dispose();
		try
		{
			_loop.Wait(TimeSpan.FromSeconds(5));
		}
		catch (Exception)
		{
		}
		// Abandon, not Dispose, leaves buffered data on disk as a crash would.
		_buffer.Abandon();
		_sender.Dispose();
	}
}

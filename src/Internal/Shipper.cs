using System.Globalization;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Takes events from the buffer and delivers them to the service.
/// </summary>
internal sealed class Shipper
{
    /// <summary>401 means the key is gone or revoked; retrying at this rate keeps the sink from hammering the service.</summary>
    public static readonly TimeSpan UnauthorizedRetry = TimeSpan.FromMinutes(10);

    /// <summary>A "Retry-After: 0" or a malformed date must not put the sink into a tight retry loop.</summary>
    public static readonly TimeSpan MinRateLimitWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Backoff doubles from here: 5, 10, 20, 40, 80, 160, 320 s, then 600 s once the doubling
    /// passes MaxBackoff.
    /// </summary>
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);

    /// <summary>The longest wait a rate limit may impose.</summary>
    public static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromDays(1);

    private readonly SinkSettings _settings;
    private readonly IEventBuffer _buffer;
    private readonly BatchSender _sender;
    private readonly TimeProvider _time;

    /// <summary>
    /// Consecutive transport or processing failures; reset by any answer that shows the service is
    /// reachable.
    /// </summary>
    private int _failures;

    /// <summary>
    /// 429 and 401 tell this client WHEN to come back, so a final flush must not go out before that time.
    /// Network failures and timeouts SAY nothing about the wait, so a final flush may still go
    /// once: losing the last events on shutdown is the worse outcome.
    /// </summary>
    private bool _serverToldUsToWait;

    public Shipper(SinkSettings settings, IEventBuffer buffer, BatchSender sender, TimeProvider time)
    {
        _settings = settings;
        _buffer = buffer;
        _sender = sender;
        _time = time;
        // MinValue so the first pass may send at once.
        NextAttemptUtc = DateTimeOffset.MinValue;
    }

    /// <summary>When the sink may next try to reach the service.</summary>
    public DateTimeOffset NextAttemptUtc { get; private set; }

    public int Failures => _failures;

    /// <summary>Whether this moment is a moment the sink is allowed to talk to the service.</summary>
    public bool CanAttempt(DateTimeOffset now, bool final)
        => now >= NextAttemptUtc || NextAttemptUtc - now > MaxRateLimitWait || (final && !_serverToldUsToWait);

    public static TimeSpan Backoff(int failures)
    {
        if (failures <= 1)
        {
            return FirstBackoff;
        }
        // Returns early from failure 9 upward so the shift below stays small and can never
        // overflow the ticks.
        if (failures >= 9)
        {
            return MaxBackoff;
        }
        var delay = TimeSpan.FromTicks(FirstBackoff.Ticks << (failures - 1));
        return delay > MaxBackoff ? MaxBackoff : delay;
    }

    /// <summary>
    /// Delivers the buffer's leases in order and stops at the first one
    /// that goes wrong. The return is whether there is nothing left worth doing here.
    /// </summary>
    public async Task<bool> ShipAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Sealed first so events appended during this pass are not in the leases it takes.
            _buffer.Seal();
            // Filled by the buffer with what it could not lease; a non-empty set means work
            // remains, so the pass does not report done.
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!cancellationToken.IsCancellationRequested)
            {
                // The lease is disposed on every path, including when a send stops the pass early.
                using var lease = _buffer.TryLease(_time.GetUtcNow(), skip);
                if (lease is null)
                {
                    return skip.Count == 0;
                }
                if (!await SendLeaseAsync(lease, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }
            // Reached only on cancellation, which is never reported as finished.
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Disk full, a lock on the buffer file, an exception from a user's scrubber: the events stay,
            // and the next pass waits like after a failed send.
            _failures++;
            var wait = Backoff(_failures);
            Wait(_time.GetUtcNow() + wait, serverSaidSo: false);
            SafeSelfLog.WriteLine(
                "AlteNor: sending stopped on an error ({0}). The events stay in the buffer; next try in {1} s.",
                ExceptionText.Describe(ex),
                ((long)wait.TotalSeconds).ToString(CultureInfo.InvariantCulture));
            return false;
        }
    }

    /// <summary>Returns false when delivery stopped and must not continue: the service refused or the send failed.</summary>
    private async Task<bool> SendLeaseAsync(IBufferLease lease, CancellationToken cancellationToken)
    {
        var context = lease.Context ?? _settings.Context;
        var events = lease.Events;
        var position = 0;
        while (position < events.Count)
        {
            var batch = NextBatch(events, ref position);
            if (!await SendBatchAsync(lease, context, batch, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The next run of events that go out together: the item cap and, below it, the byte
    /// cap, so a batch of large events goes out as several calls. An event alone over
    /// the cap still goes out alone.
    /// </summary>
    private List<BufferedEvent> NextBatch(IReadOnlyList<BufferedEvent> events, ref int position)
    {
        // Sized for the smaller of the item cap and what remains, to avoid over-allocating for a
        // short tail.
        var batch = new List<BufferedEvent>(Math.Min(_settings.BatchSizeLimit, events.Count - position));
        long bytes = 0;
        while (position < events.Count && batch.Count < _settings.BatchSizeLimit)
        {
            var size = events[position].Json.Length + 1; // +1 for the newline separating the lines.
            // The byte check only applies once the batch has one event, so a single oversized
            // event is sent on its own rather than looping forever.
            if (batch.Count > 0 && bytes + size > _settings.MaxBatchJsonBytes)
            {
                break;
            }
            batch.Add(events[position++]);
            bytes += size;
        }
        return batch;
    }

    /// <returns>false stops the pass the same way <see cref="SendLeaseAsync"/> describes.</returns>
    private async Task<bool> SendBatchAsync(IBufferLease lease, BatchContext context,
        List<BufferedEvent> batch, CancellationToken cancellationToken)
    {
        var answer = await _sender.SendAsync(context, batch, cancellationToken).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        switch (answer.Kind)
        {
            case AnswerKind.Accepted:
                // Marked done before the follow-up logging so a later throw cannot resend an
                // accepted batch.
                lease.MarkDone(batch);
                Healthy();
                var dropped = answer.Body?.Dropped ?? 0;
                if (dropped > 0)
                {
                    SafeSelfLog.WriteLine(
                        "AlteNor: the service took the batch but refused {0} of {1} event(s) (plan, quota, pause or rule). The delivery log in the portal has the reason.",
                        dropped, batch.Count);
                }
                return true;

            case AnswerKind.BadRequest:
                // There is no retry: the same bytes will be refused again.
                lease.MarkDone(batch);
                Healthy();
                SafeSelfLog.WriteLine(
                    "AlteNor: the service refused a batch of {0} event(s) as invalid (400) and it was dropped: {1}",
                    batch.Count, Describe(answer.Detail));
                return true;

            case AnswerKind.TooLarge when batch.Count == 1:
                // Resending one event that is too large is not the answer, dropping only this one is.
                Healthy();
                lease.MarkDone(batch);
                SafeSelfLog.WriteLine(
                    "AlteNor: one event of {0} bytes is too large for the service (413) and was dropped.",
                    batch[0].Json.Length);
                return true;

            case AnswerKind.TooLarge:
                // Split the batch in two and send each half on its own.
                Healthy();
                // For two or more events both halves are non-empty, e.g. 5 gives 2 and 3; halving
                // repeats until single events reach the one-event case.
                var half = batch.Count / 2;
                if (!await SendBatchAsync(lease, context, batch.GetRange(0, half), cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
                return await SendBatchAsync(lease, context, batch.GetRange(half, batch.Count - half), cancellationToken).ConfigureAwait(false);

            case AnswerKind.Unauthorized:
                // Failures are reset because the service answered; the wait comes from its own
                // answer, not from the backoff.
                _failures = 0;
                Wait(now + UnauthorizedRetry, serverSaidSo: true);
                SafeSelfLog.WriteLine(
                    "AlteNor: the service refused the ingest key ({0} {1}). The events stay in the buffer; next try in 10 minutes. Check the key and the account in the portal.",
                    answer.StatusCode, Describe(answer.Detail));
                return false;

            case AnswerKind.RateLimited:
                _failures = 0;
                // A missing Retry-After falls back to the minimum, and any value is clamped into
                // [5 s, 1 day].
                var wait = answer.RetryAfter ?? MinRateLimitWait;
                if (wait < MinRateLimitWait)
                {
                    wait = MinRateLimitWait;
                }
                if (wait > MaxRateLimitWait)
                {
                    wait = MaxRateLimitWait;
                }
                Wait(now + wait, serverSaidSo: true);
                SafeSelfLog.WriteLine(
                    "AlteNor: the service asked to slow down (429); next try in {0} s.",
                    ((long)wait.TotalSeconds).ToString(CultureInfo.InvariantCulture));
                return false;

            case AnswerKind.Cancelled:
                // Shutdown in the middle of a try. The buffer still has the events.
                return false;

            default: // A transport failure or a refusal that cannot be acted on.
                _failures++;
                var pause = Backoff(_failures);
                Wait(now + pause, serverSaidSo: false);
                SafeSelfLog.WriteLine(
                    "AlteNor: could not send {0} event(s) to {1}. They stay in the buffer; next try in {2} s.",
                    batch.Count, _settings.EventsUri.Host + " (" + Describe(answer.Detail) + ")",
                    ((long)pause.TotalSeconds).ToString(CultureInfo.InvariantCulture));
                return false;
        }
    }

    private void Healthy()
    {
        _failures = 0;
        _serverToldUsToWait = false;
        NextAttemptUtc = DateTimeOffset.MinValue;
    }

    private void Wait(DateTimeOffset until, bool serverSaidSo)
    {
        NextAttemptUtc = until;
        _serverToldUsToWait = serverSaidSo;
    }

    /// <summary>The service's answer on one line, cut short when it is long.</summary>
    private static string Describe(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "no detail";
        }

        // One space per newline keeps the answer on one line in the log.
        text = text.ReplaceLineEndings(" ");
        // Cut at 300 characters so a large error body cannot flood the self log.
        if (text.Length > 300)
        {
            return text[..300];
        }
        return text;
    }
}

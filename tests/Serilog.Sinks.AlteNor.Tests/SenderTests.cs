/*
 * Drives the sink step by step: CreateSink builds it on the test's fake clock with its loop off,
 * and each PumpAsync call runs one round of sending. The Recorder handler answers each request
 * with whatever status and body the test picks. Moving the clock with Time.Advance decides whether
 * a kept batch is due again. The tests cover splitting batches by count and by bytes, how each
 * kind of answer removes, splits or keeps a batch, back-off after failures, the flush on dispose,
 * the context line, and BatchSender called directly.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Serilog.Sinks.AlteNor.Internal;
using Xunit;

namespace Serilog.Sinks.AlteNor.Tests;

public sealed class SenderTests : SinkTest
{
    /// <summary>
    /// A zero repeat window and a per-minute cap of 0 let the tests that use this count exactly one
    /// sent line per logged event, as the 120-event case shows.
    /// </summary>
    private static void Distinct(AlteNorSinkOptions options)
    {
        options.RepeatWindow = TimeSpan.Zero;
        options.MaxEventsPerMinute = 0;
    }

    [Fact]
    public async Task Events_go_out_in_batches_by_count_and_by_bytes()
    {
        // 120 events go out as 50, 50 and 20. Subtracting 1 from each request's line count removes
        // its context line.
        var (sink, log) = CreateSink(Distinct);
        for (var i = 0; i < 120; i++) log.Error("Event {Number}", i);
        await sink.PumpAsync();
        Assert.Equal([50, 50, 20], Handler.Requests.Select(r => r.Lines.Length - 1));
        sink.Dispose();

        Handler.Requests.Clear();
        // The byte limit is set on the settings, after the options are turned into settings.
        var (bySize, sizeLog) = CreateSink(Distinct, s => s.MaxBatchJsonBytes = 1000);
        // Each event is padded with 100 copies of its own letter, so the four events are about the
        // same size.
        for (var i = 0; i < 4; i++) sizeLog.Error("Event {Padding}", new string((char)('a' + i), 100));
        await bySize.PumpAsync();
        bySize.Dispose();

        // Two event lines and their newlines fit in 1000 bytes, three do not.
        Assert.InRange(Handler.Requests[0].Lines[1].Length + 1, 334, 500);
        // With the size limit, four events become two batches of two.
        Assert.Equal([2, 2], Handler.Requests.Select(r => r.Lines.Length - 1));
    }

    [Fact]
    public async Task Accepted_with_dropped_events_and_a_bad_request_both_remove_the_batch()
    {
        var (sink, log) = CreateSink(Distinct);
        // A 200 answer that reports one event dropped still removes the batch; the refusal only
        // goes to the self log.
        Handler.Answer = (_, _, _) => Task.FromResult(Status(200, """{"accepted":1,"dropped":1}"""));
        log.Error("Refused in part");
        log.Error("Refused in part too");
        await sink.PumpAsync();
        // A 400 answer drops the batch rather than keeping it.
        Handler.Answer = (_, _, _) => Task.FromResult(Status(400, """{"error":"bad_request","detail":"line 2"}"""));
        log.Error("Invalid");
        await sink.PumpAsync();
        // A minute later, nothing is sent again, so the request count stays at 2.
        Time.Advance(TimeSpan.FromMinutes(1));
        await sink.PumpAsync();

        Assert.Equal(2, Handler.Requests.Count);
        Assert.Contains("refused 1 of 2 event(s)", SelfLogText);
        Assert.Contains("as invalid (400) and it was dropped: bad_request: line 2", SelfLogText);
        sink.Dispose();
        // Nothing is left in the buffer once both batches are gone.
        Assert.Empty(BufferFiles);
    }

    [Fact]
    public async Task Too_large_batches_are_split_until_one_event_alone_is_dropped()
    {
        var (sink, log) = CreateSink(Distinct);
        // Any body that contains "Huge" gets 413, and every other body gets 200.
        Handler.Answer = (_, body, _) => Task.FromResult(Status(body.Contains("Huge") ? 413 : 200));
        foreach (var message in new[] { "One", "Two", "Huge", "Four" }) log.Error(message);
        await sink.PumpAsync();

        // 4 refused, then 2 + 2: "One Two" taken, "Huge Four" refused, then "Huge" refused and dropped, "Four" taken.
        Assert.Equal([4, 2, 2, 1, 1], Handler.Requests.Select(r => r.Lines.Length - 1));
        Assert.Contains("too large for the service (413) and was dropped", SelfLogText);
        sink.Dispose();
        Assert.Empty(BufferFiles);
    }

    [Theory]
    [InlineData(401, null, 600)]
    [InlineData(429, 7, 7)]
    [InlineData(429, null, 5)]
    public async Task A_refused_key_or_a_rate_limit_keeps_the_batch_until_the_wait_is_over(int status, int? retryAfter, int waitSeconds)
    {
        var (sink, log) = CreateSink();
        // The first answer replaces itself with a 200, so only the retry succeeds.
        Handler.Answer = (_, _, _) =>
        {
            var answer = Status(status);
            if (retryAfter is { } seconds) answer.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));
            Handler.Answer = (_, _, _) => Task.FromResult(Status(200));
            return Task.FromResult(answer);
        };
        log.Error("Waits");
        await sink.PumpAsync();
        // One second before the wait ends, the batch is not sent again yet.
        Time.Advance(TimeSpan.FromSeconds(waitSeconds - 1));
        await sink.PumpAsync();
        Assert.Single(Handler.Requests);

        Time.Advance(TimeSpan.FromSeconds(1));
        await sink.PumpAsync();
        // The same event is sent twice: once refused, then once accepted.
        Assert.Equal(["Waits", "Waits"], Handler.Messages);
        sink.Dispose();
    }

    [Fact]
    public async Task Failures_back_off_and_the_events_go_out_once_the_service_answers()
    {
        var (sink, log) = CreateSink();
        var answers = new Queue<Func<HttpResponseMessage>>([
            () => Status(503),
            () => throw new HttpRequestException("Connection refused"),
            () => Status(200),
        ]);
        // Each request takes the next answer from the queue: 503, then a thrown connection error,
        // then 200.
        Handler.Answer = (_, _, _) => Task.FromResult(answers.Dequeue()());
        log.Error("Retried");
        // 503 at 0 s, the refused connection after 5 s, the answer 10 s after that.
        foreach (var seconds in new[] { 0, 4, 1, 9, 1 })
        {
            Time.Advance(TimeSpan.FromSeconds(seconds));
            await sink.PumpAsync();
        }

        Assert.Equal(3, Handler.Requests.Count);
        // The wait grows from 5 s after the 503 to 10 s after the connection error, matching the
        // steps 0, 4+1 and 9+1.
        Assert.Contains("next try in 5 s", SelfLogText);
        Assert.Contains("(System.Net.Http.HttpRequestException: Connection refused). They stay in the buffer; next try in 10 s", SelfLogText);
        sink.Dispose();
        Assert.Empty(BufferFiles);
    }

    [Fact]
    public void Disposing_the_logger_sends_the_last_events_with_the_open_count_records()
    {
        // A one-minute period keeps the loop from sending before dispose, so everything goes out
        // in the final flush.
        using (var log = CreateLogger(o => o.Period = TimeSpan.FromMinutes(1)))
        {
            for (var i = 0; i < 3; i++) log.Error("Repeated");
            log.Error("Last");
        }

        // The first "Repeated" goes out as it is. The other two are held in a count record that
        // dispose sends after "Last", with count 2.
        Assert.Equal(["Repeated", "Last", "Repeated"], Handler.Messages);
        Assert.Equal(2, Handler.Events[2].GetProperty("count").GetInt32());
    }

    [Fact]
    public void A_service_that_does_not_answer_does_not_hold_dispose_and_the_events_stay()
    {
        // This answer never completes unless its token is cancelled.
        Handler.Answer = async (_, _, cancellationToken) =>
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return Status(200);
        };
        // A 500 ms shutdown timeout caps how long dispose waits for the hung request.
        var log = CreateLogger(o => o.ShutdownTimeout = TimeSpan.FromMilliseconds(500));
        log.Error("Stays");

        var watch = Stopwatch.StartNew();
        log.Dispose();

        // The shutdown timeout plus the one-second margin, with room for a slow machine.
        Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(2.5));
        // The unsent event is kept in a buffer file.
        Assert.Contains(BufferFiles, path => File.ReadAllText(path).Contains("Stays"));
    }

    [Fact]
    public void The_batch_context_names_the_sdk_the_app_and_the_host()
    {
        using (var log = CreateLogger(o =>
               {
                   o.AppName = "Shop";
                   o.AppVersion = "1.2.3";
                   o.Environment = "prod";
                   o.IncludeMachineName = false;
               }))
        {
            log.Error("Failed");
        }
        // The second logger sets no environment, so it takes it from DOTNET_ENVIRONMENT. The
        // variable is cleared in finally because all tests share one process.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Staging");
        try
        {
            using var log = CreateLogger();
            log.Error("Failed");
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", null);
        }

        var contexts = Handler.Requests.Select(r => JsonDocument.Parse(r.Lines[0]).RootElement).ToList();
        Assert.Equal("Serilog.Sinks.AlteNor", contexts[0].GetProperty("sdk").GetProperty("name").GetString());
        Assert.Equal(AppDefaults.SinkVersion, contexts[0].GetProperty("sdk").GetProperty("version").GetString());
        // Comparing the raw text also fixes the key order: name, version, environment.
        Assert.Equal("""{"name":"Shop","version":"1.2.3","environment":"prod"}""", contexts[0].GetProperty("app").GetRawText());
        Assert.False(contexts[0].GetProperty("host").TryGetProperty("machine", out _));
        Assert.False(string.IsNullOrEmpty(contexts[0].GetProperty("host").GetProperty("os").GetString()));
        Assert.False(string.IsNullOrEmpty(contexts[0].GetProperty("host").GetProperty("runtime").GetString()));

        // With no app name set, the default name from AppDefaults is used.
        Assert.Equal(AppDefaults.AppName(), contexts[1].GetProperty("app").GetProperty("name").GetString());
        Assert.Equal("Staging", contexts[1].GetProperty("app").GetProperty("environment").GetString());
        Assert.Equal(Environment.MachineName, contexts[1].GetProperty("host").GetProperty("machine").GetString());
    }

    [Fact]
    public async Task The_sender_reads_a_dated_retry_after_and_tells_a_time_out_from_a_shutdown()
    {
        // A 100 ms HTTP timeout is set on the settings so that the hung request below times out.
        var (sink, _) = CreateSink(settings: s => s.HttpTimeout = TimeSpan.FromMilliseconds(100));
        using var sender = new BatchSender(sink.Settings, Time);
        Handler.Answer = (_, _, _) =>
        {
            var answer = Status(429);
            // A Retry-After given as a date 90 s past the fake clock becomes a wait of about 90 s.
            answer.Headers.RetryAfter = new RetryConditionHeaderValue(Time.GetUtcNow().AddSeconds(90));
            return Task.FromResult(answer);
        };
        // An empty event list is enough to get an answer.
        var dated = await sender.SendAsync(sink.Settings.Context, [], CancellationToken.None);
        Assert.Equal(AnswerKind.RateLimited, dated.Kind);
        Assert.InRange(dated.RetryAfter!.Value.TotalSeconds, 89, 90);

        Handler.Answer = async (_, _, cancellationToken) =>
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return Status(200);
        };
        // With no caller cancellation, the hung request ends by the HTTP timeout and counts as
        // Failed.
        Assert.Equal(AnswerKind.Failed, (await sender.SendAsync(sink.Settings.Context, [], CancellationToken.None)).Kind);
        using var shutdown = new CancellationTokenSource(TimeSpan.FromMilliseconds(20));
        // Here the caller's token fires at 20 ms, before the 100 ms timeout, so the result is
        // Cancelled instead.
        Assert.Equal(AnswerKind.Cancelled, (await sender.SendAsync(sink.Settings.Context, [], shutdown.Token)).Kind);
        sink.Dispose();
    }
}

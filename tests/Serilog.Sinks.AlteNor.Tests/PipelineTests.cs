/*
 * Checks the steps an event passes through before it is sent. Scrubbers remove personal data and
 * secrets before buffering, and a failing scrubber or BeforeSend hook drops only its own event.
 * Repeated events are folded into one event plus a count record, and a per-minute rate limit
 * applies. CreateLogger sends when disposed, while CreateSink needs PumpAsync calls to send.
 */
using Serilog.Sinks.AlteNor.Internal;
using Xunit;

namespace Serilog.Sinks.AlteNor.Tests;

public sealed class PipelineTests : SinkTest
{
    /// <summary>
    /// Replaces "Bob" and throws for any text containing "boom", so one class covers both a working
    /// custom scrubber and a failing one.
    /// </summary>
    private sealed class NameScrubber : IAlteNorScrubber
    {
        public string Scrub(string text) =>
            text.Contains("boom") ? throw new InvalidOperationException("scrubber failed") : text.Replace("Bob", "[name]");
    }

    [Fact]
    public async Task Personal_data_never_reaches_the_buffer_or_the_request()
    {
        var (sink, log) = CreateSink(o => o.Scrubbers.Add(new NameScrubber()));
        // Addresses and card numbers appear in a context property, the template, a template
        // argument and the exception message, so every path into the event is covered.
        log.ForContext("Contact", "bob@example.com")
            .Error(new InvalidOperationException("Card 4111-1111-1111-1111 of jane@example.com declined"),
                "Bob paid with {Card} from jane@example.com; order 1234567812345678", "4111 1111 1111 1111");

        sink.Buffer.Seal(); // Closes the file being written, so the test can read it.
        var buffered = File.ReadAllText(Assert.Single(BufferFiles));
        await sink.PumpAsync();

        var body = string.Join("\n", Assert.Single(Handler.Requests).Lines);
        // The request body must match the buffered file line for line, which shows scrubbing
        // happened before buffering and sending left the text as it was.
        Assert.Equal(buffered.TrimEnd('\n'), body);
        Assert.DoesNotContain("example.com", body);
        Assert.DoesNotContain("4111", body);
        // The order number must pass unchanged, so the card scrubber must not match every 16-digit
        // run.
        Assert.Contains("1234567812345678", body);
        Assert.Contains("[name] paid", body);
        // The Contact value must contain AlteNorScrubbers.Marker, showing the context property was
        // scrubbed as well.
        Assert.Contains(AlteNorScrubbers.Marker, Handler.Events[0].GetProperty("properties").GetProperty("Contact").GetString());
        sink.Dispose();
    }

    [Fact]
    public void A_scrubber_that_throws_drops_only_its_event()
    {
        using (var log = CreateLogger(o => o.Scrubbers.Add(new NameScrubber())))
        {
            log.Error("boom");
            log.Error("Next one");
        }

        Assert.Equal(["Next one"], Handler.Messages);
        // The self-log must carry the scrubber's exception type and message.
        Assert.Contains("could not be buffered: System.InvalidOperationException: scrubber failed", SelfLogText);
    }

    /// <summary>
    /// The tokenizer case checks that a key merely starting with "token" is left alone, and that a
    /// 14-digit number is not taken for a card.
    /// </summary>
    [Theory]
    [InlineData("password=hunter2", "password=[redacted]")]
    [InlineData("Authorization: Bearer abc.def", "Authorization: [redacted]")]
    [InlineData("Authorization: Basic dXNlcjpwYXNz", "Authorization: [redacted]")]
    [InlineData("{\"apiKey\":\"k \\\"1\", \"user\":\"u\"}", "{\"apiKey\":\"[redacted]\", \"user\":\"u\"}")]
    [InlineData("url?access_token=xyz&page=2", "url?access_token=[redacted]&page=2")]
    [InlineData("tokenizer=kept, 12345678901234 kept", "tokenizer=kept, 12345678901234 kept")]
    [InlineData("cards 4012888888881881 and 5555-5555-5555-4444", "cards [redacted] and [redacted]")]
    public void The_default_scrubbers_find_secrets_and_cards(string text, string expected)
    {
        // Applies the defaults in the order CreateDefaults returns them, each working on the
        // previous one's output.
        foreach (var scrubber in AlteNorScrubbers.CreateDefaults()) text = scrubber.Scrub(text);
        Assert.Equal(expected, text);
    }

    [Fact]
    public void BeforeSend_sees_scrubbed_text_and_may_change_drop_or_fail()
    {
        var seen = new List<string>();
        // The hook drops an event by returning null, fails by throwing, replaces it with a fresh
        // AlteNorEvent, or changes the event it was given.
        using (var log = CreateLogger(o => o.BeforeSend = evt =>
               {
                   seen.Add(evt.Message);
                   if (evt.Message.StartsWith("Drop")) return null!;
                   if (evt.Message.StartsWith("Throw")) throw new InvalidOperationException("hook failed");
                   if (evt.Message.StartsWith("New")) return new AlteNorEvent { Message = evt.Message };
                   evt.Message += " (changed)";
                   return evt;
               }))
        {
            log.Error("Keep for a@b.io");
            log.Error("Drop");
            log.Error("Throw");
            log.Error("New one");
            log.Error("New two");
        }

        // The hook saw the address already redacted, so scrubbing runs before BeforeSend.
        Assert.Equal("Keep for [redacted]", seen[0]);
        Assert.Equal(["Keep for [redacted] (changed)", "New one", "New two"], Handler.Messages);
        // A new instance keeps the event's own id, so the service does not take it for a duplicate.
        Assert.Equal(3, Handler.Events.Select(e => e.GetProperty("id").GetGuid()).Where(id => id != Guid.Empty).Distinct().Count());
        Assert.Contains("BeforeSend threw and the event was dropped: System.InvalidOperationException: hook failed", SelfLogText);
    }

    [Fact]
    public async Task Repeats_go_out_as_one_event_and_one_count_record_when_the_window_ends()
    {
        var (sink, log) = CreateSink();
        // The shared fingerprint property makes the five errors count as repeats of one event.
        var repeating = log.ForContext(EventConverter.FingerprintProperty, "fp-1");
        for (var i = 0; i < 5; i++) repeating.Error("Disk {Disk} full", "C");
        await sink.PumpAsync();
        // Only the first occurrence is sent at once; the other four wait for the window to end.
        Assert.Single(Handler.Events);

        // After 61 seconds the count record goes out with count 4 for the held-back repeats. It
        // keeps the first event's message and fingerprint but has its own id.
        Time.Advance(TimeSpan.FromSeconds(61));
        await sink.PumpAsync();

        var events = Handler.Events;
        Assert.Equal(2, events.Count);
        Assert.Equal(4, events[1].GetProperty("count").GetInt32());
        Assert.Equal("Disk C full", events[1].GetProperty("message").GetString());
        Assert.Equal("fp-1", events[1].GetProperty("fingerprint").GetString());
        Assert.NotEqual(events[0].GetProperty("id").GetString(), events[1].GetProperty("id").GetString());
        sink.Dispose();
    }

    [Fact]
    public void A_zero_repeat_window_sends_every_repeat()
    {
        using (var log = CreateLogger(o => o.RepeatWindow = TimeSpan.Zero))
        {
            // With a zero window, each of the five identical messages is sent on its own.
            for (var i = 0; i < 5; i++) log.Error("Disk full");
        }

        Assert.Equal(5, Handler.Events.Count);
    }

    [Fact]
    public async Task Past_the_per_minute_limit_events_are_dropped_until_the_next_minute()
    {
        var (sink, log) = CreateSink(o => o.MaxEventsPerMinute = 2);
        log.Error("One");
        log.Error("Two");
        // Three is the third event within one minute against a limit of 2, so it is dropped.
        log.Error("Three");
        await sink.PumpAsync();
        Assert.Equal(["One", "Two"], Handler.Messages);

        Time.Advance(TimeSpan.FromSeconds(61));
        log.Error("Four");
        await sink.PumpAsync();

        Assert.Equal(["One", "Two", "Four"], Handler.Messages);
        // The number of dropped events is reported in the self-log once sending resumes.
        Assert.Contains("1 event(s) were dropped over the limit of 2 a minute", SelfLogText);
        sink.Dispose();
    }

    [Fact]
    public void A_clock_moved_back_starts_a_new_minute()
    {
        // The limit is one event a minute. After the first take, 59 seconds later has no room, but
        // a time one second before the start counts as a new minute.
        var limiter = new MinuteRateLimiter(1);
        var now = DateTimeOffset.UtcNow;
        Assert.True(limiter.TryTake(now));
        Assert.False(limiter.HasRoom(now.AddSeconds(59)));
        Assert.True(limiter.TryTake(now.AddSeconds(-1)));
    }
}

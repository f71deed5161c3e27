/*
 * Checks how the sink buffers events before sending them. A crashed sink's buffered events are
 * sent once by the next sink, and retention and size limits discard events. Sinks with different
 * keys share one folder without mixing events, and unusable folders fall back to a temp folder and
 * then to memory. A lease on buffer files skips locked files and bad lines. Each test builds sinks
 * through CreateSink, logs through the returned logger, drives sending with PumpAsync, and checks
 * what the recording handler received and which buffer files remain.
 */
using Serilog.Sinks.AlteNor.Internal;
using Xunit;

namespace Serilog.Sinks.AlteNor.Tests;

public sealed class BufferTests : SinkTest
{
    [Fact]
    public async Task What_a_crashed_sink_buffered_is_sent_once_by_the_next()
    {
        // The first sink never pumps, so both events are still in its buffer when the crash is
        // simulated.
        var (crashed, log) = CreateSink();
        log.Error("One");
        log.Error("Two");
        crashed.SimulateCrash();

        // A second sink with the same settings takes over the files left behind. Pumping twice
        // checks that sent events are not sent again, and the empty BufferFiles shows the files
        // were removed.
        var (next, _) = CreateSink();
        await next.PumpAsync();
        await next.PumpAsync();
        next.Dispose();

        Assert.Equal(["One", "Two"], Handler.Messages);
        Assert.Empty(BufferFiles);
    }

    [Fact]
    public async Task Events_past_retention_are_not_sent()
    {
        var (sink, log) = CreateSink(o => o.RetentionPeriod = TimeSpan.FromDays(1));
        log.Error("Old");
        // Moving the test clock two days ahead makes the event older than the one-day retention
        // before the first pump.
        Time.Advance(TimeSpan.FromDays(2));
        await sink.PumpAsync();
        sink.Dispose();

        Assert.Empty(Handler.Requests);
        Assert.Empty(BufferFiles);

        // A retention longer than the calendar keeps everything, on disk and in memory alike.
        foreach (var durable in new[] { true, false })
        {
            // Runs once with the file buffer and once with the memory buffer. A retention of
            // TimeSpan.MaxValue reaches past any date a DateTimeOffset can hold, and each run must
            // still send its event.
            var (keeping, keepingLog) = CreateSink(o => (o.RetentionPeriod, o.Durable) = (TimeSpan.MaxValue, durable));
            keepingLog.Error("Kept");
            await keeping.PumpAsync();
            keeping.Dispose();
        }
        // Handler.Messages collects both runs, hence two copies of "Kept".
        Assert.Equal(["Kept", "Kept"], Handler.Messages);
    }

    [Fact]
    public async Task Past_the_size_limit_the_oldest_events_go_first()
    {
        // 16 KiB in all, in files of 4 KiB.
        var (sink, log) = CreateSink(o =>
        {
            o.BufferSizeLimitBytes = 16 * 1024;
            // Repeat folding and the rate limit are switched off, so all 100 events reach the
            // buffer and only the size limit can drop any.
            o.RepeatWindow = TimeSpan.Zero;
            o.MaxEventsPerMinute = 0;
        });
        // Each event carries 300 padding characters, so the 100 events together far exceed the 16
        // KiB limit.
        for (var i = 0; i < 100; i++) log.Error("Event {Number} {Padding}", i, new string('x', 300));
        await sink.PumpAsync();
        sink.Dispose();

        var sent = Handler.Events.Select(e => int.Parse(e.GetProperty("properties").GetProperty("Number").GetString()!)).ToList();
        // The exact count depends on serialized size, so only a range is required. The numbers
        // sent must be the newest, in order: for example, 15 sent must be 85 through 99.
        Assert.InRange(sent.Count, 10, 20);
        Assert.Equal(Enumerable.Range(100 - sent.Count, sent.Count), sent);
    }

    [Fact]
    public async Task Sinks_with_other_keys_in_one_folder_send_only_their_own_events()
    {
        var (mine, myLog) = CreateSink();
        var other = new Recorder();
        // The second sink writes into the same folder under its own key and its own recording
        // handler, so each handler shows what one sink sent.
        var (theirs, theirLog) = CreateSink(o => o.HttpMessageHandler = other, key: "at_other_key");
        myLog.Error("Mine");
        theirLog.Error("Theirs");
        await mine.PumpAsync();
        await theirs.PumpAsync();

        Assert.Equal(["Mine"], Handler.Messages);
        Assert.Equal(["Theirs"], other.Messages);
        // The other key must reach the service as the X-AlteNor-Key header of that sink's single
        // request.
        Assert.Equal("at_other_key", Assert.Single(other.Requests).Request.Headers.GetValues("X-AlteNor-Key").Single());
        mine.Dispose();
        theirs.Dispose();
    }

    [Fact]
    public async Task A_folder_that_cannot_be_written_falls_back_to_temp_then_to_memory()
    {
        // A folder below a plain file can never be created.
        var blocked = Path.Combine(Folder, "file");
        File.WriteAllText(blocked, "");
        var temp = Path.Combine(Folder, "temp");

        // The second delegate sets TempRoot, the folder tried after the configured path fails. The
        // self-log must then name temp/AlteNor/buffer as the folder in use.
        var (toTemp, log) = CreateSink(o => o.BufferPath = Path.Combine(blocked, "buffer"), s => s.TempRoot = temp);
        log.Error("Via temp");
        await toTemp.PumpAsync();
        toTemp.Dispose();
        Assert.Contains("the buffer folder could not be used", SelfLogText);
        Assert.Contains("using " + Path.Combine(temp, "AlteNor", "buffer"), SelfLogText);

        // Pointing TempRoot at the same plain file blocks the temp fallback too, leaving only the
        // memory buffer.
        var (toMemory, memoryLog) = CreateSink(o => o.BufferPath = Path.Combine(blocked, "buffer"), s => s.TempRoot = blocked);
        memoryLog.Error("Via memory");
        await toMemory.PumpAsync();
        toMemory.Dispose();

        Assert.IsType<MemoryEventBuffer>(toMemory.Buffer);
        Assert.Contains("no buffer folder can be written", SelfLogText);
        Assert.Equal(["Via temp", "Via memory"], Handler.Messages);
    }

    [Fact]
    public async Task Events_kept_in_memory_move_to_disk_when_the_folder_works_again()
    {
        var folder = Path.Combine(Folder, "buffer");
        var (sink, log) = CreateSink(o => o.BufferPath = folder);
        // Replacing the created folder with a plain file of the same name makes the next append
        // fail, so the buffer switches to memory.
        Directory.Delete(folder, recursive: true);
        File.WriteAllText(folder, "");
        log.Error("Kept in memory");
        var buffer = Assert.IsType<FallbackEventBuffer>(sink.Buffer);
        Assert.True(buffer.IsInMemory);

        // Removing the file lets the folder be created again at the next probe.
        File.Delete(folder);
        // The folder is probed again once the retry interval has passed.
        Time.Advance(TimeSpan.FromSeconds(31));
        await sink.PumpAsync();

        Assert.False(buffer.IsInMemory);
        Assert.Equal(["Kept in memory"], Handler.Messages);
        Assert.Contains("cannot be written", SelfLogText);
        Assert.Contains("works again", SelfLogText);
        sink.Dispose();
    }

    [Fact]
    public void Without_the_durable_buffer_events_are_sent_from_memory()
    {
        // Disposing the logger at the end of the block is enough to send the event, with no
        // PumpAsync call.
        using (var log = CreateLogger(o => o.Durable = false))
        {
            log.Error("From memory");
        }

        Assert.Equal(["From memory"], Handler.Messages);
        Assert.Empty(Directory.GetFileSystemEntries(Folder));
    }

    [Fact]
    public void A_lease_passes_over_held_files_and_bad_lines_and_keeps_what_is_not_done()
    {
        var context = new BatchContext { AlteNorSegment = 1 };
        // Built directly under key "k", so its files match the k-*.jsonl pattern used below.
        using var buffer = new FileEventBuffer(Folder, "k", context, 1 << 20, TimeSpan.FromDays(1), 1 << 20);
        var now = DateTimeOffset.UtcNow;
        BufferedEvent Event(string message) => new(Guid.NewGuid(), now.UtcDateTime,
            AlteNorJson.Serialize(new AlteNorEvent { Id = Guid.NewGuid(), TimestampUtc = now.UtcDateTime, Message = message }));

        buffer.Append(Event("held"), now);
        // Seal closes the current file, so "held" sits alone in the first file while a and b go to
        // a second one.
        buffer.Seal();
        buffer.Append(Event("a"), now);
        buffer.Append(Event("b"), now);
        buffer.Seal();
        // The test relies on ordinal name order matching write order, so files[0] is the one
        // holding "held".
        var files = Directory.GetFiles(Folder, "k-*.jsonl").Order(StringComparer.Ordinal).ToArray();
        // A broken line after b must be passed over rather than failing the lease.
        File.AppendAllText(files[1], "{not json\n");

        var skip = new HashSet<string>();
        // Opening the first file with FileShare.None keeps the buffer from reading it. TryLease
        // must therefore add its name to skip and lease only a and b.
        using (new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.None))
        using (var lease = buffer.TryLease(now, skip)!)
        {
            Assert.Equal([Path.GetFileName(files[0])], skip);
            Assert.Equal(2, lease.Events.Count);
            // Only a is marked done, so b must stay in its file.
            lease.MarkDone([lease.Events[0]]);
        }

        // With the lock released and a fresh empty skip set, the next lease reaches the held file.
        using var rest = buffer.TryLease(now, new HashSet<string>())!;
        Assert.Equal("held", AlteNorJson.TryReadEvent(rest.Events.Single().Json)!.Message);
        var left = File.ReadAllLines(files[1]);
        // Two lines remain: the context line at the file's start, then b. Both a and the bad line
        // are gone.
        Assert.Equal(2, left.Length);
        Assert.NotNull(AlteNorJson.TryReadContext(System.Text.Encoding.UTF8.GetBytes(left[0])));
        Assert.Equal("b", AlteNorJson.TryReadEvent(System.Text.Encoding.UTF8.GetBytes(left[1]))!.Message);
    }
}

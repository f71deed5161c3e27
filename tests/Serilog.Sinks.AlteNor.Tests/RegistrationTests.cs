/*
 * Checks both ways of registering the sink, the factory's fallback when setup is bad, and the
 * limits put on events and their text. The tests use the recording handler and temporary folder
 * from SinkTest, and read the batches the handler captured: the first line of each request body is
 * a context line, and each following line is one event. Thrown and Save build a thrown exception
 * that has an inner exception, so the exception chain can be checked.
 */
using System.Net.Sockets;
using System.Text.Json;
using Serilog.Sinks.AlteNor.Internal;
using Xunit;

namespace Serilog.Sinks.AlteNor.Tests;

public sealed class RegistrationTests : SinkTest
{
    [Fact]
    public void Registered_in_code_an_error_goes_out_with_its_exception_chain()
    {
        // Disposing the logger at the end of the block sends what is still queued, so the
        // assertions below can read the requests.
        using (var log = CreateLogger())
        {
            // Only the error is expected to arrive, so this Information call shows that the
            // default minimum level filters it out.
            log.Information("Below the default minimum level");
            log.Error(Thrown(), "Order {OrderId} failed", 42);
        }

        // lines[0] is the batch context line; the single event follows it.
        var (request, lines) = Assert.Single(Handler.Requests);
        Assert.Equal("https://ingest.example/api/v1/events", request.RequestUri!.ToString());
        Assert.Equal(Key, Assert.Single(request.Headers.GetValues("X-AlteNor-Key")));
        // The context line of this one batch carries alteNorSegment equal to 1.
        Assert.Equal(1, JsonDocument.Parse(lines[0]).RootElement.GetProperty("alteNorSegment").GetInt32());

        var evt = Assert.Single(Handler.Events);
        Assert.Equal("Order 42 failed", evt.GetProperty("message").GetString());
        Assert.Equal("Order {OrderId} failed", evt.GetProperty("messageTemplate").GetString());
        Assert.Equal("Error", evt.GetProperty("level").GetString());
        // The integer 42 comes out as the string "42".
        Assert.Equal("42", evt.GetProperty("properties").GetProperty("OrderId").GetString());
        var exception = evt.GetProperty("exception");
        Assert.Equal("System.InvalidOperationException", exception.GetProperty("type").GetString());
        Assert.Equal("Saving failed", exception.GetProperty("message").GetString());
        // The frames include Save, the method that threw.
        Assert.Contains(exception.GetProperty("frames").EnumerateArray(), f => f.GetString()!.EndsWith(".Save"));
        Assert.Equal("System.ArgumentException", exception.GetProperty("inner").GetProperty("type").GetString());
        Assert.Equal("No such order", exception.GetProperty("inner").GetProperty("message").GetString());
    }

    [Fact]
    public void The_second_overload_uses_the_values_given_and_keeps_defaults_for_blank_ones()
    {
        // A loopback port nothing listens on: the events stay in the buffer, whose context line is
        // the one they would be sent under.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 makes the system pick a free port. The listener is stopped at once, so a
        // connection to that port is refused.
        listener.Start();
        var endpoint = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // A whitespace-only app name counts as blank and falls back to AppDefaults.AppName().
        foreach (var (appName, expected) in new[] { ("Shop", "Shop"), ("  ", AppDefaults.AppName()) })
        {
            // Trim plus "x" gives separate folders for the two cases ("Shopx" and "x"), so each
            // finds only its own buffer file.
            var folder = Path.Combine(Folder, appName.Trim() + "x");
            using (var log = new LoggerConfiguration()
                       .WriteTo.AlteNor(Key, endpoint: endpoint, appName: appName, environment: "", bufferPath: folder)
                       .CreateLogger())
            {
                log.Error("Failed");
            }

            // The first line of the one .jsonl buffer file is the context line.
            var context = JsonDocument.Parse(File.ReadLines(Assert.Single(Directory.GetFiles(folder, "*.jsonl"))).First()).RootElement;
            Assert.Equal(expected, context.GetProperty("app").GetProperty("name").GetString());
            // An empty environment leaves the key out rather than writing it empty.
            Assert.False(context.GetProperty("app").TryGetProperty("environment", out _));
        }
        Assert.Contains("could not send 1 event(s) to 127.0.0.1", SelfLogText);
    }

    [Theory]
    [InlineData(null, null, false)]
    [InlineData("key_without_prefix", null, false)]
    [InlineData(Key, "ftp://ingest.example", false)]
    [InlineData(Key, null, true)]
    public void A_bad_setup_gives_the_no_op_sink_and_one_self_log_line(string? key, string? endpoint, bool configureThrows)
    {
        // The case with a null key passes it on unchanged through the null-forgiving operator.
        var sink = AlteNorSinkFactory.Create(key!, options =>
        {
            Defaults(options);
            if (endpoint is not null) options.Endpoint = endpoint;
            if (configureThrows) throw new InvalidOperationException("bad configuration");
        });
        // Logging through the returned sink must not throw, even when setup failed.
        new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger().Error("Failed");

        Assert.Same(NoOpSink.Instance, sink);
        // Each bad setup leaves exactly one non-empty self-log line.
        Assert.Single(SelfLogText.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Empty(Handler.Requests);
    }

    [Fact]
    public void What_BeforeSend_adds_is_held_to_the_contract_limits()
    {
        using (var log = CreateLogger(o => o.BeforeSend = evt =>
               {
                   evt.Message = new string('m', 10_000);
                   evt.Properties = Enumerable.Range(0, 40).ToDictionary(i => "P" + i, i => (string?)"v");
                   return evt;
               }))
        {
            log.Error("Failed");
        }

        var evt = Assert.Single(Handler.Events);
        Assert.Equal(2000, evt.GetProperty("message").GetString()!.Length);
        Assert.Equal(25, evt.GetProperty("properties").EnumerateObject().Count());
    }

    [Fact]
    public void Truncating_never_splits_a_surrogate_pair()
    {
        // "ab\U0001F600" is four UTF-16 chars. A cut at 3 would fall between the high and low
        // surrogate, so the whole pair is dropped, which leaves "ab".
        Assert.Equal("ab", ContractLimits.Truncate("ab\U0001F600", 3));
        Assert.Equal("abc", ContractLimits.Truncate("abc", 3));
        // A whitespace-only value gives null, not an empty string.
        Assert.Null(ContractLimits.TruncateOrNull("  ", 3));
    }

    /// <summary>
    /// Calls Save and returns the caught exception, which therefore carries a real stack trace and
    /// an inner exception.
    /// </summary>
    internal static Exception Thrown()
    {
        try
        {
            Save();
        }
        catch (Exception ex)
        {
            return ex;
        }
        // Reached only if Save returned normally, which it never does.
        throw new InvalidOperationException("unreachable");
    }

    /// <summary>
    /// Throws an InvalidOperationException that wraps an ArgumentException as its inner exception.
    /// </summary>
    private static void Save()
    {
        try
        {
            throw new ArgumentException("No such order");
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException("Saving failed", ex);
        }
    }
}

using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Sinks.AlteNor.Internal;
using Xunit;

// The self log is one per process, and most tests read it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Serilog.Sinks.AlteNor.Tests;

/// <summary>Stands in for the network: records every request and answers as the test says.</summary>
public sealed class Recorder : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string[] Lines)> Requests { get; } = [];

    /// <summary>Given the request and its body; 200 with an empty body unless a test says otherwise.</summary>
    public Func<HttpRequestMessage, string, CancellationToken, Task<HttpResponseMessage>> Answer { get; set; } =
        (_, _, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));

    public List<JsonElement> Events =>
        Requests.SelectMany(r => r.Lines.Skip(1)).Select(line => JsonDocument.Parse(line).RootElement).ToList();

    public List<string> Messages => Events.Select(e => e.GetProperty("message").GetString()!).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = await request.Content!.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request, body.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        return await Answer(request, body, cancellationToken);
    }
}

public abstract class SinkTest : IDisposable
{
    protected const string Key = "at_test_key";

    protected readonly string Folder = Directory.CreateTempSubdirectory("altenor-").FullName;
    protected readonly Recorder Handler = new();
    protected readonly FakeTimeProvider Time = new(DateTimeOffset.UtcNow);
    private readonly StringWriter _selfLog = new();

    protected SinkTest() => SelfLog.Enable(TextWriter.Synchronized(_selfLog));

    protected string SelfLogText => _selfLog.ToString();

    protected string[] BufferFiles => Directory.GetFiles(Folder, "*.jsonl", SearchOption.AllDirectories);

    /// <summary>Options every test starts with: this test's handler and folder.</summary>
    protected void Defaults(AlteNorSinkOptions options)
    {
        options.HttpMessageHandler = Handler;
        options.BufferPath = Folder;
    }

    /// <summary>The sink as a caller registers it, with its own loop and the system clock.</summary>
    protected Logger CreateLogger(Action<AlteNorSinkOptions>? configure = null) =>
        new LoggerConfiguration()
            .WriteTo.AlteNor(Key, options =>
            {
                Defaults(options);
                configure?.Invoke(options);
            })
            .CreateLogger();

    /// <summary>The sink on the test's clock, pumped by the test instead of its loop.</summary>
    private protected (AlteNorSink Sink, Logger Log) CreateSink(Action<AlteNorSinkOptions>? configure = null,
        Action<SinkSettings>? settings = null, string key = Key)
    {
        var options = new AlteNorSinkOptions();
        Defaults(options);
        configure?.Invoke(options);
        var sinkSettings = SinkSettings.Create(key, options);
        settings?.Invoke(sinkSettings);
        var sink = new AlteNorSink(sinkSettings, Time, startLoop: false);
        return (sink, new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger());
    }

    protected static HttpResponseMessage Status(int status, string body = "") =>
        new((HttpStatusCode)status) { Content = new StringContent(body) };

    public void Dispose()
    {
        SelfLog.Disable();
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
        GC.SuppressFinalize(this);
    }
}

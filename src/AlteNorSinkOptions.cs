using Serilog.Sinks.AlteNor.Internal;

namespace Serilog.Sinks.AlteNor;

/// <summary>Options for the AlteNor Serilog sink.</summary>
public sealed class AlteNorSinkOptions
{
    /// <summary>Default SaaS ingest endpoint.</summary>
    public const string DefaultEndpoint = "https://ingest.example";

    /// <summary>SaaS ingest endpoint. Override for self-hosted.</summary>
    public string Endpoint { get; set; } = DefaultEndpoint;

    /// <summary>App name sent in the batch envelope.</summary>
    public string? AppName { get; set; }

    /// <summary>App version.</summary>
    public string? AppVersion { get; set; }

    /// <summary>Environment, for example prod or dev.</summary>
    public string? Environment { get; set; }

    /// <summary>Include machine name in host info.</summary>
    public bool IncludeMachineName { get; set; } = true;

    /// <summary>Include structured LogEvent properties.</summary>
    public bool IncludeProperties { get; set; } = true;

    /// <summary>Use the durable file buffer.</summary>
    public bool Durable { get; set; } = true;

    /// <summary>Optional buffer directory.</summary>
    public string? BufferPath { get; set; }

    /// <summary>Maximum on-disk buffer bytes.</summary>
    public long BufferSizeLimitBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Retention period for persisted buffer batches.</summary>
    public TimeSpan RetentionPeriod { get; set; } = TimeSpan.FromDays(7);

    /// <summary>Maximum events to send in one ingest batch.</summary>
    public int BatchSizeLimit { get; set; } = 50;

    /// <summary>Background flush interval.</summary>
    public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Repeat window for the same fingerprint.</summary>
    public TimeSpan RepeatWindow { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Maximum events per minute.</summary>
    public int MaxEventsPerMinute { get; set; } = 60;

    /// <summary>Optional event hook.</summary>
    public Func<AlteNorEvent, AlteNorEvent>? BeforeSend { get; set; }

    /// <summary>PII scrubbers applied to events.</summary>
    public IList<IAlteNorScrubber> Scrubbers { get; } = AlteNorScrubbers.CreateDefaults();

    /// <summary>Optional HttpMessageHandler for tests or custom transports.</summary>
    public HttpMessageHandler? HttpMessageHandler { get; set; }

    /// <summary>How long Dispose waits for a final flush.</summary>
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(3);
}

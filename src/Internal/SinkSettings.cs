/*
 * SinkSettings.Create checks the ingest key and endpoint, builds the events address and the
 * service context that goes with each batch, and clamps the numeric options, using a fresh
 * AlteNorSinkOptions' defaults where a value is not positive. AppDefaults fills in the app name,
 * version, environment and machine name that the options leave null. Each of its lookups returns
 * null instead of throwing when reflection or the platform fails. Shipper reads BatchSizeLimit,
 * MaxBatchJsonBytes, EventsUri and Context from the finished settings.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Settings of one sink instance, validated and normalized once at configuration time so the
/// hot path contains no URI building, provider queries, or string work.
/// </summary>
internal sealed class SinkSettings
{
    public const string SdkName = "Serilog.Sinks.AlteNor";

    /// <summary>Ingestion path of the service.</summary>
    public const string EventsPath = "/api/v1/events";

    /// <summary>This header carries the ingest key.</summary>
    public const string KeyHeader = "X-AlteNor-Key";

    /// <summary>The key's own prefix.</summary>
    public const string KeyPrefix = "at_";

    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The byte cap of one batch's JSON lines.</summary>
    public int MaxBatchJsonBytes { get; set; } = 900_000;

    public TimeSpan ScanInterval { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan ShutdownMargin { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The constructor is private, so Create is the only way to get an instance. Create always sets
    /// Sdk, so the "0.0.0" fallback is not reached from there. A version of 1.2.0 gives the user
    /// agent "Serilog.Sinks.AlteNor/1.2.0".
    /// </summary>
    private SinkSettings(string ingestKey, Uri eventsUri, BatchContext context, IAlteNorScrubber[] scrubbers)
    {
        IngestKey = ingestKey;
        KeyId = BufferFolder.KeyId(ingestKey);
        EventsUri = eventsUri;
        Context = context;
        Scrubbers = scrubbers;
        UserAgent = SdkName + "/" + (context.Sdk?.Version ?? "0.0.0");
    }

    public string IngestKey { get; }
    public string KeyId { get; }
    public Uri EventsUri { get; }
    public BatchContext Context { get; }
    public string UserAgent { get; }
    public IAlteNorScrubber[] Scrubbers { get; }

    /// <summary>
    /// These are private init, so only the object initializer in Create sets them and they cannot
    /// change afterwards.
    /// </summary>
    public bool IncludeProperties { get; private init; }
    public bool Durable { get; private init; }
    public string? BufferPath { get; private init; }
    public long BufferSizeLimitBytes { get; private init; }
    public TimeSpan RetentionPeriod { get; private init; }
    public int BatchSizeLimit { get; private init; }
    public TimeSpan Period { get; private init; }
    public TimeSpan RepeatWindow { get; private init; }
    public int MaxEventsPerMinute { get; private init; }
    public TimeSpan ShutdownTimeout { get; private init; }
    public Func<AlteNorEvent, AlteNorEvent>? BeforeSend { get; private init; }
    public HttpMessageHandler? HttpMessageHandler { get; private init; }

    public string? TempRoot { get; set; }

    /// <summary>
    /// True for keys the sink may send.
    /// </summary>
    public static bool TryNormalizeKey(string? ingestKey, out string key)
    {
        // A null key becomes "", and trimming lets surrounding whitespace through. The length test
        // also rejects a key that is the bare prefix "at_".
        key = ingestKey?.Trim() ?? "";
        if (key.Length <= KeyPrefix.Length || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // Every character must be printable ASCII with no space, so a key such as "at_ab c" or one
        // containing a control or non-ASCII character fails.
        foreach (var character in key)
        {
            // Header values are printable ASCII.
            if (character is < '!' or > '~')
            {
                return false;
            }
        }
        return true;
    }

    public static SinkSettings Create(string ingestKey, AlteNorSinkOptions options)
    {
        if (!TryNormalizeKey(ingestKey, out var key))
        {
            throw new ArgumentException("The ingest key is missing or does not start with 'at_'.", nameof(ingestKey));
        }

        // A null, empty or whitespace endpoint falls back to the default one.
        var endpoint = (options.Endpoint ?? "").Trim();
        if (endpoint.Length == 0)
        {
            endpoint = AlteNorSinkOptions.DefaultEndpoint;
        }
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri)
            || (endpointUri.Scheme != Uri.UriSchemeHttps && endpointUri.Scheme != Uri.UriSchemeHttp)
            || endpointUri.UserInfo.Length > 0)
        {
            throw new ArgumentException(
                "Endpoint must be an absolute http or https address without credentials.", nameof(options));
        }

        var eventsUri = new Uri(endpointUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + EventsPath);

        // Plain http to a loopback address is not reported; any other plain http address is logged
        // but still accepted.
        if (eventsUri.Scheme == Uri.UriSchemeHttp && !eventsUri.IsLoopback)
        {
            // Warning, not a refusal: plain http to a local test service is perfectly legitimate.
            SafeSelfLog.WriteLine(
                "AlteNor: the endpoint {0} is not https; the ingest key and the events travel unencrypted.",
                eventsUri.Host);
        }

        // Each text field is passed through ContractLimits.TruncateOrNull with a limit of 200. The
        // machine name is looked up only when IncludeMachineName is set.
        var context = new BatchContext
        {
            AlteNorSegment = 1,
            Sdk = new SdkInfo { Name = SdkName, Version = AppDefaults.SinkVersion },
            App = new AppInfo
            {
                Name = ContractLimits.TruncateOrNull(options.AppName ?? AppDefaults.AppName(), 200),
                Version = ContractLimits.TruncateOrNull(options.AppVersion ?? AppDefaults.AppVersion(), 200),
                Environment = ContractLimits.TruncateOrNull(options.Environment ?? AppDefaults.EnvironmentName(), 200),
            },
            Host = new HostInfo
            {
                Machine = options.IncludeMachineName
                    ? ContractLimits.TruncateOrNull(AppDefaults.MachineName(), 200)
                    : null,
                Os = ContractLimits.TruncateOrNull(RuntimeInformation.OSDescription, 200),
                Runtime = ContractLimits.TruncateOrNull(RuntimeInformation.FrameworkDescription, 200),
            },
        };

        // A fresh options object supplies the fallback values for settings given as zero or
        // negative.
        var defaults = new AlteNorSinkOptions();
        // Null scrubbers are dropped and the rest keep their order. BatchSizeLimit is capped at
        // 100. Period is clamped between 50 ms and one day. A non-positive RepeatWindow becomes
        // zero, which leaves RepeatCollapser disabled. A negative MaxEventsPerMinute becomes 0.
        // ShutdownTimeout becomes zero when it is not positive and is capped at ten minutes.
        return new SinkSettings(key, eventsUri, context, options.Scrubbers.Where(s => s is not null).ToArray())
        {
            IncludeProperties = options.IncludeProperties,
            Durable = options.Durable,
            BufferPath = string.IsNullOrWhiteSpace(options.BufferPath) ? null : options.BufferPath.Trim(),
            BufferSizeLimitBytes = options.BufferSizeLimitBytes > 0 ? options.BufferSizeLimitBytes : defaults.BufferSizeLimitBytes,
            RetentionPeriod = options.RetentionPeriod > TimeSpan.Zero ? options.RetentionPeriod : defaults.RetentionPeriod,
            BatchSizeLimit = options.BatchSizeLimit > 0 ? Math.Min(options.BatchSizeLimit, 100) : defaults.BatchSizeLimit,
            Period = options.Period > TimeSpan.Zero
                ? options.Period < MinPeriod ? MinPeriod : options.Period > MaxPeriod ? MaxPeriod : options.Period
                : defaults.Period,
            RepeatWindow = options.RepeatWindow > TimeSpan.Zero ? options.RepeatWindow : TimeSpan.Zero,
            MaxEventsPerMinute = Math.Max(0, options.MaxEventsPerMinute),
            ShutdownTimeout = options.ShutdownTimeout > TimeSpan.Zero
                ? (options.ShutdownTimeout > MaxShutdownTimeout ? MaxShutdownTimeout : options.ShutdownTimeout)
                : TimeSpan.Zero,
            BeforeSend = options.BeforeSend,
            HttpMessageHandler = options.HttpMessageHandler,
        };
    }

    /// <summary>
    /// Static initializers run before Create is first used, so it does not matter that these bounds
    /// are declared below it.
    /// </summary>
    private static readonly TimeSpan MinPeriod = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan MaxPeriod = TimeSpan.FromDays(1);
    private static readonly TimeSpan MaxShutdownTimeout = TimeSpan.FromMinutes(10);
}

/// <summary>Defaults the client application did not provide explicitly.</summary>
internal static class AppDefaults
{
    /// <summary>
    /// The entry assembly can be null, so the process file name is tried next. Any exception, or a
    /// null process path, yields null.
    /// </summary>
    public static string? AppName()
    {
        try
        {
            return Assembly.GetEntryAssembly()?.GetName().Name
                   ?? Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The informational version without its build metadata comes first, then the assembly version.
    /// </summary>
    public static string? AppVersion()
    {
        try
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly is null)
            {
                return null;
            }
            var informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return CleanVersion(informational) ?? assembly.GetName().Version?.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>What the Microsoft tooling would report, without flagging Development when no one asked for it.</summary>
    public static string? EnvironmentName()
        => NullIfEmpty(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"))
           ?? NullIfEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"));

    /// <summary>Null instead of the runtime's InvalidOperationException when the platform has no machine name.</summary>
    public static string? MachineName()
    {
        // Only InvalidOperationException is caught here; other exceptions propagate.
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strips the build metadata after '+' from an informational version.
    /// </summary>
    internal static string? CleanVersion(string? informationalVersion)
    {
        // For example, "1.4.0+abc123" gives "1.4.0", while "+abc123" leaves an empty number and
        // gives null.
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return null;
        }
        var plus = informationalVersion.IndexOf('+');
        var end = plus < 0 ? informationalVersion.Length : plus;
        var number = informationalVersion[..end].Trim();
        return number.Length == 0 ? null : number;
    }

    /// <summary>
    /// Values that are present are trimmed, so an environment variable set to " Staging " reports
    /// "Staging".
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public static string SinkVersion { get; } = CleanVersion(typeof(AppDefaults).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
        ?? (typeof(AppDefaults).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
}

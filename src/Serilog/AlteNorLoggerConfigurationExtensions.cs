/*
 * Adds two Serilog sink-registration overloads. Both build the sink through
 * AlteNorSinkFactory.Create, passing the ingest key and an options callback, then register it with
 * a minimum level that defaults to Error. One overload takes the caller's callback directly; the
 * other wraps its flat optional arguments in a callback that runs Apply.
 */
using System;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.AlteNor;
using Serilog.Sinks.AlteNor.Internal;

namespace Serilog;

public static class AlteNorLoggerConfigurationExtensions
{
    public static LoggerConfiguration AlteNor(
        this LoggerSinkConfiguration sinkConfiguration,
        string ingestKey,
        Action<AlteNorSinkOptions> configure,
        LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        // Only the receiver is checked here; ingestKey and configure are passed to the factory
        // unchecked.
        ArgumentNullException.ThrowIfNull(sinkConfiguration);

        return sinkConfiguration.Sink(
            AlteNorSinkFactory.Create(ingestKey, configure),
            restrictedToMinimumLevel);
    }

    public static LoggerConfiguration AlteNor(
        this LoggerSinkConfiguration sinkConfiguration,
        string ingestKey,
        string? endpoint = null,
        string? appName = null,
        string? appVersion = null,
        string? environment = null,
        string? bufferPath = null,
        LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        ArgumentNullException.ThrowIfNull(sinkConfiguration);

        return sinkConfiguration.Sink(
            AlteNorSinkFactory.Create(
                ingestKey,
                options => Apply(options, endpoint, appName, appVersion, environment, bufferPath)),
            restrictedToMinimumLevel);
    }

    internal static void Apply(
        AlteNorSinkOptions options,
        string? endpoint,
        string? appName,
        string? appVersion,
        string? environment,
        string? bufferPath)
    {
        // A null, empty or whitespace argument leaves the matching option untouched, so passing "
        // " as endpoint keeps whatever Endpoint value the options object already holds.
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            options.Endpoint = endpoint;
        }

        if (!string.IsNullOrWhiteSpace(appName))
        {
            options.AppName = appName;
        }

        if (!string.IsNullOrWhiteSpace(appVersion))
        {
            options.AppVersion = appVersion;
        }

        if (!string.IsNullOrWhiteSpace(environment))
        {
            options.Environment = environment;
        }

        if (!string.IsNullOrWhiteSpace(bufferPath))
        {
            options.BufferPath = bufferPath;
        }
    }
}

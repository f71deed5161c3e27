using Serilog.Core;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The sink returned when no key was given or setup failed. It drops every event,
/// so a mis-set value never breaks the host's logging.
/// </summary>
internal sealed class NoOpSink : ILogEventSink
{
	public static readonly NoOpSink Instance = new();

	public void Emit(Serilog.Events.LogEvent logEvent) { }
}

internal static class AlteNorSinkFactory
{
	public static ILogEventSink Create(string ingestKey, Action<AlteNorSinkOptions>? configure)
	{
		try
		{
			// On its own, so a forgotten or mis-typed key complains once instead of
			// through a settings error.
			if (!SinkSettings.TryNormalizeKey(ingestKey, out var key))
			{
				SafeSelfLog.WriteLine("AlteNor: the ingest key is missing or does not look like one (it starts with \"at_\"). Nothing will be sent.");
				return NoOpSink.Instance;
			}

			var options = new AlteNorSinkOptions();
			// A throwing configure delegate is caught below and yields the no-op sink.
			configure?.Invoke(options);

			return new AlteNorSink(SinkSettings.Create(key, options));
		}
		catch (Exception ex)
		{
			SafeSelfLog.WriteLine("AlteNor: the sink could not be set up and nothing will be sent: {0}", ExceptionText.Describe(ex));
			return NoOpSink.Instance;
		}
	}
}

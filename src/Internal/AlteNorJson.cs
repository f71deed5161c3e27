using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The one JSON configuration used both to send events to the ingest API and to
/// write them to the local buffer. Keeping a single configuration guarantees the
/// shape on disk and the shape on the wire never drift apart.
/// </summary>
internal static class AlteNorJson
{
	/// <summary>
	/// The encoder every writer in the sink uses. The unsafe-relaxed encoder leaves
	/// pretty much all text as it is instead of turning it into \uXXXX escapes, so
	/// the buffer file stays readable.
	/// </summary>
	internal static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

	/// <summary>
	/// Camel-case names and omitted nulls apply to both the wire and the buffer, so changing either
	/// option changes what older buffer files parse as.
	/// </summary>
	internal static readonly AlteNorJsonContext Context = new(new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
		Encoder = Encoder,
	});

	public static byte[] Serialize(AlteNorEvent evt) =>
		JsonSerializer.SerializeToUtf8Bytes(evt, Context.AlteNorEvent);

	public static byte[] Serialize(BatchContext context) =>
		JsonSerializer.SerializeToUtf8Bytes(context, Context.BatchContext);

	/// <summary>
	/// Reads one buffered event back. A line that does not parse is the caller's
	/// problem to skip, so this swallows the parse errors it expects rather than
	/// letting one bad line poison the whole file.
	/// </summary>
	public static AlteNorEvent? TryReadEvent(ReadOnlySpan<byte> json)
	{
		try
		{
			return JsonSerializer.Deserialize(json, Context.AlteNorEvent);
		}
		catch (Exception ex) when (IsBadJson(ex))
		{
			return null;
		}
	}

	/// <summary>
	/// Reads a context record back. Anything that is not one of ours reads as
	/// <c>null</c>: an event line, half-written JSON or a foreign file.
	/// </summary>
	public static BatchContext? TryReadContext(ReadOnlySpan<byte> json)
	{
		try
		{
			var parsed = JsonSerializer.Deserialize(json, Context.BatchContext);
			// The segment marker must equal 1; an event line parses into the same type without it
			// and would otherwise pass as a context.
			return parsed is { AlteNorSegment: 1 } ? parsed : null;
		}
		catch (Exception ex) when (IsBadJson(ex))
		{
			return null;
		}
	}

	public static IngestAnswer? TryReadAnswer(ReadOnlySpan<byte> json)
	{
		// An empty body reads as no answer rather than a parse error.
		if (json.IsEmpty) return null;
		try
		{
			return JsonSerializer.Deserialize(json, Context.IngestAnswer);
		}
		catch (Exception ex) when (IsBadJson(ex))
		{
			return null;
		}
	}

	/// <summary>
	/// Only these exception types count as unreadable input; anything else still propagates to the
	/// caller.
	/// </summary>
	private static bool IsBadJson(Exception ex) =>
		ex is JsonException or NotSupportedException or InvalidOperationException
			or FormatException or ArgumentException;
}

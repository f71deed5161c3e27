namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The outcome of one attempt to deliver a batch: what kind of answer came back,
/// the status code, a requested retry delay, a detail text and the parsed body.
/// </summary>
internal readonly record struct Answer(
	AnswerKind Kind,
	int StatusCode = 0,
	TimeSpan? RetryAfter = null,
	string? Detail = null,
	IngestAnswer? Body = null);

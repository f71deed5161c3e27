using System.Net.Http.Headers;
using System.Text;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// One POST of a batch to the ingest service, its answer read into an <see cref="Answer"/>. It never
/// throws for the service's answer or failure: the shipper decides what each one means.
/// </summary>
internal sealed class BatchSender : IDisposable
{
    private readonly SinkSettings _settings;
    private readonly TimeProvider _time;
    private readonly HttpClient _client;

    public BatchSender(SinkSettings settings, TimeProvider time)
    {
        _settings = settings;
        _time = time;
        // A handler the caller hands in is the caller's to dispose.
        _client = settings.HttpMessageHandler is { } handler
            ? new HttpClient(handler, disposeHandler: false)
            : new HttpClient();
        _client.Timeout = settings.HttpTimeout;
    }

    public async Task<Answer> SendAsync(BatchContext context, List<BufferedEvent> batch, CancellationToken cancellationToken)
    {
        try
        {
            // The context line, then the events' bytes exactly as they were buffered.
            var body = new MemoryStream();
            body.Write(AlteNorJson.Serialize(context));
            body.WriteByte((byte)'\n');
            foreach (var item in batch)
            {
                body.Write(item.Json);
                body.WriteByte((byte)'\n');
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.EventsUri)
            {
                Content = new ByteArrayContent(body.GetBuffer(), 0, (int)body.Length),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson", "utf-8");
            request.Headers.TryAddWithoutValidation(SinkSettings.KeyHeader, _settings.IngestKey);
            request.Headers.TryAddWithoutValidation("User-Agent", _settings.UserAgent);

            using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var parsed = AlteNorJson.TryReadAnswer(bytes);
            var kind = status switch
            {
                >= 200 and < 300 => AnswerKind.Accepted,
                400 => AnswerKind.BadRequest,
                401 => AnswerKind.Unauthorized,
                413 => AnswerKind.TooLarge,
                429 => AnswerKind.RateLimited,
                _ => AnswerKind.Failed,
            };
            return new Answer(kind, status, RetryAfter(response.Headers.RetryAfter), Detail(parsed, bytes), parsed);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            return new Answer(AnswerKind.Cancelled);
        }
        catch (Exception ex)
        {
            // A refused connection, a time-out of HttpTimeout, a broken answer.
            return new Answer(AnswerKind.Failed, Detail: ExceptionText.Describe(ex));
        }
    }

    /// <summary>Seconds, or an HTTP date measured against the sink's clock.</summary>
    private TimeSpan? RetryAfter(RetryConditionHeaderValue? header) =>
        header?.Delta ?? (header?.Date is { } date ? date - _time.GetUtcNow() : null);

    /// <summary>The answer's error and detail, else the start of its body.</summary>
    private static string? Detail(IngestAnswer? parsed, byte[] body)
    {
        var detail = string.Join(": ", new[] { parsed?.Error, parsed?.Detail }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (detail.Length > 0) return detail;
        return body.Length == 0 ? null : Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 300));
    }

    public void Dispose() => _client.Dispose();
}

// A local stand-in for the hosted AlteNor ingest service, so that the sink can be tried on this
// machine. It is not the hosted service: it follows what src/Internal/BatchSender.cs and Shipper.cs
// send and expect, does the service's checks for real, keeps the event ids it has taken in memory,
// and prints one line per event it takes.
//
// Settings (command line --Name value, or environment variables):
//   Url                  where it listens, loopback only     (default http://127.0.0.1:5080)
//   Key                  the one ingest key it accepts       (default at_local)
//   MaxBytes             the largest body it takes           (default 1000000)
//   MaxBatchesPerMinute  batches a minute before 429, 0 off  (default 0)
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var url = builder.Configuration["Url"] ?? "http://127.0.0.1:5080";
var key = builder.Configuration["Key"] ?? "at_local";
var maxBytes = builder.Configuration.GetValue("MaxBytes", 1_000_000);
var maxBatchesPerMinute = builder.Configuration.GetValue("MaxBatchesPerMinute", 0);

if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine($"The stand-in listens on loopback only; {url} is not.");
    return 1;
}
builder.WebHost.UseUrls(url);

var app = builder.Build();
var gate = new Lock();
var taken = new HashSet<string>();
var minuteStart = DateTimeOffset.MinValue;
var batchesThisMinute = 0;

app.MapPost("/api/v1/events", async (HttpContext http) =>
{
    if (http.Request.Headers["X-AlteNor-Key"] != key) return Results.Json(new { error = "unauthorized" }, statusCode: 401);

    var body = new MemoryStream();
    var buffer = new byte[81920];
    int read;
    while ((read = await http.Request.Body.ReadAsync(buffer)) > 0)
    {
        body.Write(buffer, 0, read);
        if (body.Length > maxBytes) return Results.Json(new { error = "too_large" }, statusCode: 413);
    }

    var lines = System.Text.Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length)
        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
    if (lines.Length == 0) return BadRequest("the body is empty");
    var events = new List<JsonElement>();
    for (var i = 0; i < lines.Length; i++)
    {
        JsonElement line;
        try
        {
            line = JsonDocument.Parse(lines[i]).RootElement;
        }
        catch (JsonException ex)
        {
            return BadRequest($"line {i + 1} is not JSON: {ex.Message}");
        }
        if (i == 0)
        {
            if (line.ValueKind != JsonValueKind.Object || !line.TryGetProperty("alteNorSegment", out var segment)
                || segment.ValueKind != JsonValueKind.Number || segment.GetInt32() != 1)
            {
                return BadRequest("the first line is not a context record");
            }
            continue;
        }
        if (line.ValueKind != JsonValueKind.Object
            || !line.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || !id.TryGetGuid(out _)
            || !line.TryGetProperty("timestampUtc", out var time) || !time.TryGetDateTime(out _))
        {
            return BadRequest($"line {i + 1} is not an event");
        }
        events.Add(line);
    }

    var context = JsonDocument.Parse(lines[0]).RootElement;
    var appName = context.TryGetProperty("app", out var appInfo) ? Text(appInfo, "name") : null;
    int accepted = 0, duplicates = 0;
    using (gate.EnterScope())
    {
        var now = DateTimeOffset.UtcNow;
        if (now - minuteStart >= TimeSpan.FromMinutes(1))
        {
            minuteStart = now;
            batchesThisMinute = 0;
        }
        if (maxBatchesPerMinute > 0 && ++batchesThisMinute > maxBatchesPerMinute)
        {
            var wait = (int)Math.Ceiling((minuteStart + TimeSpan.FromMinutes(1) - now).TotalSeconds);
            http.Response.Headers.RetryAfter = wait.ToString();
            return Results.Json(new { error = "rate_limited" }, statusCode: 429);
        }

        foreach (var evt in events)
        {
            if (!taken.Add(evt.GetProperty("id").GetString()!))
            {
                duplicates++;
                continue;
            }
            accepted++;
            var exceptionType = evt.TryGetProperty("exception", out var exception) ? Text(exception, "type") : null;
            Console.WriteLine($"[{appName}] {Text(evt, "level")}: {Text(evt, "message")} " +
                              $"(count {(evt.TryGetProperty("count", out var count) ? count.ToString() : "1")})" +
                              (exceptionType is null ? "" : " " + exceptionType));
        }
    }
    return Results.Json(new { accepted, duplicates, dropped = 0 });
});

Console.WriteLine($"Stand-in ingest service listening on {url}; key {key}.");
app.Run();
return 0;

static IResult BadRequest(string detail) => Results.Json(new { error = "bad_request", detail }, statusCode: 400);

static string? Text(JsonElement element, string name) =>
    element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

// Logs a few errors through the AlteNor sink the way an application does.
// Usage: dotnet run --project examples/AlteNor.Example -- <endpoint> <ingest key>
using Serilog;
using Serilog.Debugging;

var endpoint = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var key = args.Length > 1 ? args[1] : "at_local";

// The sink reports its own trouble (a refused key, a service that is down) to Serilog's self log.
SelfLog.Enable(Console.Error);

Log.Logger = new LoggerConfiguration()
    .WriteTo.AlteNor(key, o =>
    {
        o.Endpoint = endpoint;
        o.AppName = "AlteNor.Example";
        o.BufferPath = Path.Combine(Path.GetTempPath(), "AlteNor.Example");
    })
    .CreateLogger();

try
{
    try
    {
        throw new InvalidOperationException("The order could not be saved.");
    }
    catch (InvalidOperationException inner)
    {
        throw new ApplicationException("Checkout failed.", inner);
    }
}
catch (ApplicationException ex)
{
    Log.Error(ex, "Checkout failed for order {OrderId}", 1042);
}

// The same error three times: one event, then one count record for the two repeats.
for (var i = 0; i < 3; i++)
{
    Log.Error("Payment service timed out after {Seconds} s", 30);
}

// The address is scrubbed before the event is buffered.
Log.Error("Could not send the receipt to {Email}", "jane.doe@example.com");

// Below the sink's default minimum level of Error: not sent.
Log.Information("Checkout page shown");

Log.CloseAndFlush();

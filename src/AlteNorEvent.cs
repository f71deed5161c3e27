/*
 * Holds one captured log event as settable properties. Level defaults to "Error", both message
 * strings default to empty, Count defaults to one, and the other reference members may be null.
 */
using System;
using System.Collections.Generic;

namespace Serilog.Sinks.AlteNor;

public sealed class AlteNorEvent
{
    public Guid Id { get; set; }

    public DateTime TimestampUtc { get; set; }

    public string Level { get; set; } = "Error";

    public string Message { get; set; } = "";

    public string MessageTemplate { get; set; } = "";

    public string? SourceContext { get; set; }

    public AlteNorException? Exception { get; set; }

    public Dictionary<string, string?>? Properties { get; set; }

    public string? Fingerprint { get; set; }

    public int Count { get; set; } = 1;
}

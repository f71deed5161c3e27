using System.Collections.Generic;

namespace Serilog.Sinks.AlteNor;

/// <summary>
/// One exception of a report's chain; the inner exception nests under <see cref="Inner"/>.
/// </summary>
public sealed class AlteNorException
{
    public string Type { get; set; } = "";

    public string Message { get; set; } = "";

    public List<string>? Frames { get; set; }

    /// <summary>
    /// Set on the outermost exception only; it holds the text of the whole chain.
    /// </summary>
    public string? StackTrace { get; set; }

    public AlteNorException? Inner { get; set; }
}

namespace Serilog.Sinks.AlteNor;

/// <summary>
/// Redacts text before it is written to the disk buffer and therefore before it can leave the client.
/// </summary>
public interface IAlteNorScrubber
{
    /// <summary>
    /// Called on text before it is buffered, so whatever it returns is what may be stored and sent.
    /// </summary>
    string Scrub(string text);
}

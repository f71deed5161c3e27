namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Runs the configured scrubbers over every text of an event before it is buffered. A scrubber
/// that throws is let through to Emit, which drops the event rather than keep unscrubbed text.
/// </summary>
internal sealed class EventScrubber(IAlteNorScrubber[] scrubbers)
{
    public bool Enabled => scrubbers.Length > 0;

    /// <summary>
    /// Every scrubber in order, then the cut to <paramref name="most"/>: the converter gives the
    /// text some room beyond its limit so that a marker does not cost the text its tail.
    /// </summary>
    public string Scrub(string text, int most)
    {
        foreach (var scrubber in scrubbers) text = scrubber.Scrub(text);
        return ContractLimits.Truncate(text, most);
    }

    public void Apply(AlteNorEvent evt)
    {
        if (!Enabled) return;

        evt.Message = Scrub(evt.Message, 2000);
        evt.MessageTemplate = Scrub(evt.MessageTemplate, 500);

        if (evt.Properties is { } properties)
        {
            foreach (var (name, value) in properties.ToArray())
            {
                if (value is not null) properties[name] = Scrub(value, 500);
            }
        }

        for (var exception = evt.Exception; exception is not null; exception = exception.Inner)
        {
            exception.Message = Scrub(exception.Message, 2000);
            if (exception.StackTrace is not null) exception.StackTrace = Scrub(exception.StackTrace, 32000);
        }
    }
}

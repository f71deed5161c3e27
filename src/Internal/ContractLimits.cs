namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// The field limits of the ingest contract, in one place for the converter and for what
/// BeforeSend hands back.
/// </summary>
internal static class ContractLimits
{
    /// <summary>
    /// The text when it fits, else its first <paramref name="max"/> characters; a pair of
    /// surrogates is never split, so the cut text stays valid UTF-16.
    /// </summary>
    public static string Truncate(string text, int max)
    {
        if (text.Length <= max) return text;
        var length = max > 0 && char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
        return text[..length];
    }

    /// <summary>Null or blank text has nothing to send and reads as absent.</summary>
    public static string? TruncateOrNull(string? text, int max) =>
        string.IsNullOrWhiteSpace(text) ? null : Truncate(text, max);

    /// <summary>An unspecified kind is taken as UTC already; a local time is converted.</summary>
    public static DateTime NormalizeTimestamp(DateTime timestamp) => timestamp.Kind switch
    {
        DateTimeKind.Utc => timestamp,
        DateTimeKind.Local => timestamp.ToUniversalTime(),
        _ => DateTime.SpecifyKind(timestamp, DateTimeKind.Utc),
    };

    /// <summary>
    /// Runs after BeforeSend, which may have set anything, so the event is held to the same
    /// limits the converter uses.
    /// </summary>
    public static void Apply(AlteNorEvent evt)
    {
        evt.TimestampUtc = NormalizeTimestamp(evt.TimestampUtc);
        evt.Message = Truncate(evt.Message ?? "", 2000);
        evt.MessageTemplate = Truncate(evt.MessageTemplate ?? "", 500);
        evt.SourceContext = TruncateOrNull(evt.SourceContext, 200);
        evt.Fingerprint = TruncateOrNull(evt.Fingerprint, 200);
        evt.Count = Math.Clamp(evt.Count, 1, 100000);

        if (evt.Properties is { } properties)
        {
            // The first 25 in the dictionary's order; two names that agree on their first 100
            // characters keep only the first, as in the converter.
            var held = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var (name, value) in properties)
            {
                if (held.Count >= 25) break;
                held.TryAdd(Truncate(name, 100), value is null ? null : Truncate(value, 500));
            }
            evt.Properties = held;
        }

        for (var exception = evt.Exception; exception is not null; exception = exception.Inner)
        {
            exception.Type = Truncate(exception.Type ?? "", 300);
            exception.Message = Truncate(exception.Message ?? "", 2000);
            exception.StackTrace = exception.StackTrace is null ? null : Truncate(exception.StackTrace, 32000);
            if (exception.Frames is { } frames)
            {
                exception.Frames = frames.Take(50).Select(frame => Truncate(frame ?? "", 300)).ToList();
            }
        }
    }
}

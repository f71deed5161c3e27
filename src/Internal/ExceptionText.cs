namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// An exception on one line for the self log. It never throws: an exception's own Message may,
/// and the self log is where such failures are reported.
/// </summary>
internal static class ExceptionText
{
    public static string Describe(Exception exception)
    {
        var type = exception.GetType().FullName ?? exception.GetType().Name;
        try
        {
            return type + ": " + (exception.Message ?? "").ReplaceLineEndings(" ");
        }
        catch (Exception)
        {
            return type;
        }
    }
}

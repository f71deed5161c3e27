using Serilog.Debugging;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// SelfLog.WriteLine can still throw: its sink may write to a console that is not there.
/// Self-logging must never take the sink or the logging pipeline down with it.
/// </summary>
internal static class SafeSelfLog
{
    /// <summary>
    /// Three optional arguments cover every call in this sink without a params array allocation.
    /// </summary>
    public static void WriteLine(string format, object? arg0 = null, object? arg1 = null,
        object? arg2 = null)
    {
        try
        {
            SelfLog.WriteLine(format, arg0, arg1, arg2);
        }
        catch (Exception)
        {
            // The console or another self log sink may be gone; there is nothing constructive left but to keep going.
        }
    }
}

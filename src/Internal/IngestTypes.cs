/*
 * Plain mutable data shapes: BatchContext nests SDK, app and host descriptions, and IngestAnswer
 * carries accepted, duplicate and dropped counts plus error text. Strings default to null and
 * integers to zero.
 */
namespace Serilog.Sinks.AlteNor.Internal;

sealed class SdkInfo
{
    public string? Name { get; set; }
    public string? Version { get; set; }
}

sealed class AppInfo
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Environment { get; set; }
}

sealed class HostInfo
{
    public string? Machine { get; set; }
    public string? Os { get; set; }
    public string? Runtime { get; set; }
}

sealed class BatchContext
{
    public int AlteNorSegment { get; set; }
    public SdkInfo? Sdk { get; set; }
    public AppInfo? App { get; set; }
    public HostInfo? Host { get; set; }
}

sealed class IngestAnswer
{
    /// <summary>
    /// An unset count reads as zero, the same as an explicit zero.
    /// </summary>
    public int Accepted { get; set; }
    public int Duplicates { get; set; }
    public int Dropped { get; set; }
    public string? Error { get; set; }
    public string? Detail { get; set; }
}

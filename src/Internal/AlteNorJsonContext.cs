using System.Text.Json.Serialization;

namespace Serilog.Sinks.AlteNor.Internal;

[JsonSerializable(typeof(AlteNorEvent))]
[JsonSerializable(typeof(BatchContext))]
[JsonSerializable(typeof(IngestAnswer))]
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class AlteNorJsonContext : JsonSerializerContext
{
}

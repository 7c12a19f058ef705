using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Serialization;

/// <summary>
/// The JSON settings of every frame and payload on the wire: camelCase names, null members left out.
/// </summary>
public static class FrameJsonOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

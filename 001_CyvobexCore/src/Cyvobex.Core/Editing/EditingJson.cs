using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvobex.Core.Editing;

/// <summary>JSON settings of the editing models (adjustments, watermark presets): camelCase keys, enums as camelCase names.</summary>
public static class EditingJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

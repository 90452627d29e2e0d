using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintHelper
{
    // JSON Serialization Context with source generation
    [JsonSerializable(typeof(ListResult))]
    [JsonSerializable(typeof(CheckResult))]
    [JsonSerializable(typeof(CleanupResult))]
    [JsonSerializable(typeof(PrintResult))]
    [JsonSerializable(typeof(TestSheetResult))]
    [JsonSerializable(typeof(ErrorResult))]
    internal sealed partial class JsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Output JSON options: camel-case names, null values omitted, relaxed escaping
        /// </summary>
        public static JsonContext Output { get; } = new(new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }
}

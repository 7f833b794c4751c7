/*
 * Supplies a JavaScriptSerializer type backed by System.Text.Json, which includes fields and
 * matches property names case-insensitively.
 */
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    internal sealed class JavaScriptSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true, PropertyNameCaseInsensitive = true
        };

        public int MaxJsonLength { get; set; } = int.MaxValue;

        public T Deserialize<T>(string json)
        {
            // The limit counts string characters before parsing; the default int.MaxValue never
            // trips, and Serialize does not apply it.
            if (json.Length > MaxJsonLength) throw new System.IO.InvalidDataException("JSON size limit");
            return JsonSerializer.Deserialize<T>(json, Options);
        }

        public string Serialize(object value) => JsonSerializer.Serialize(value, Options);
    }
}

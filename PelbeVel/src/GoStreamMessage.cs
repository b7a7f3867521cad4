/*
 * Holds one parsed status message, with an id, a type and a value whose JSON kind can change from
 * message to message. Each reader checks the value's kind and returns null, or an empty array,
 * when the kind does not match instead of throwing, so callers can try several readers in turn.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel
{
    public class GoStreamMessage
    {
        /// <summary>
        /// Id and Type are required, so JSON that lacks either one fails deserialization, and the
        /// client then raises no MessageReceived for it.
        /// </summary>
        [JsonPropertyName("id")]
        public required string Id { get; set; }

        [JsonPropertyName("type")]
        public required string Type { get; set; }

        [JsonPropertyName("value")]
        public JsonElement Value { get; set; }

        public double? AsNumber()
        {
            return Value.ValueKind == JsonValueKind.Number ? Value.GetDouble() : null;
        }

        public double[] AsNumberArray()
        {
            if (Value.ValueKind == JsonValueKind.Array)
            {
                // Elements that are not numbers are skipped, so [1, "a", 2] gives {1, 2}.
                return Value.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.Number)
                            .Select(e => e.GetDouble())
                            .ToArray();
            }
            return Array.Empty<double>();
        }

        public double? FirstNumber()
        {
            if (Value.ValueKind == JsonValueKind.Array)
            {
                // An empty array yields a default element whose kind is not Number, so the method
                // returns null.
                var first = Value.EnumerateArray().FirstOrDefault();
                if (first.ValueKind == JsonValueKind.Number)
                {
                    return first.GetDouble();
                }
            }
            return null;
        }

        public string? AsString()
        {
            return Value.ValueKind == JsonValueKind.String ? Value.GetString() : null;
        }

        public bool? AsBool()
        {
            return Value.ValueKind == JsonValueKind.True ? true :
                   Value.ValueKind == JsonValueKind.False ? false : null;
        }

        public string CompactValue
        {
            get
            {
                // Turns the element back into JSON text for display, for example in ToString.
                if (Value.ValueKind == JsonValueKind.Undefined)
                {
                    return string.Empty;
                }
                return JsonSerializer.Serialize(Value, WebJsonContext.Default.JsonElement);
            }
        }

        public override string ToString()
        {
            return $"Id={Id}, Type={Type}, Value={CompactValue}";
        }
    }
}

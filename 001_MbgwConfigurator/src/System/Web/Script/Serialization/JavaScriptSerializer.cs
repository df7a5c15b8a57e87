/*
 * Provides a JavaScriptSerializer look-alike built on System.Text.Json, with size and depth
 * limits, that reports every JSON failure as ArgumentException. Untyped targets are parsed into
 * plain dictionaries, ArrayLists and primitives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    public sealed class JavaScriptSerializer
    {
        public int MaxJsonLength { get; set; } = 2097152;
        public int RecursionLimit { get; set; } = 100;

        /// <summary>
        /// Built anew on each access, so a change to RecursionLimit applies to the next call.
        /// Fields are included so that types with public fields serialize too.
        /// </summary>
        private JsonSerializerOptions Options => new()
        {
            MaxDepth = RecursionLimit,
            IncludeFields = true
        };

        public string Serialize(object value)
        {
            try
            {
                var text = JsonSerializer.Serialize(value, Options);
                // The size limit is checked on the finished text and counted in UTF-16 chars.
                if (text.Length > MaxJsonLength) throw new ArgumentException("Превышен размер JSON.");
                return text;
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("Некорректный JSON.", ex);
            }
        }

        public T Deserialize<T>(string text)
        {
            if (text == null || text.Length > MaxJsonLength) throw new ArgumentException("Превышен размер JSON.");
            try
            {
                if (typeof(T) == typeof(Dictionary<string, object>) || typeof(T) == typeof(object))
                {
                    using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = RecursionLimit });
                    // A dictionary target accepts only an object or a null root; an array or
                    // number root is rejected.
                    if (typeof(T) == typeof(Dictionary<string, object>) &&
                        document.RootElement.ValueKind != JsonValueKind.Object &&
                        document.RootElement.ValueKind != JsonValueKind.Null)
                        throw new ArgumentException("Ожидался объект JSON.");
                    return (T)ConvertValue(document.RootElement);
                }
                return JsonSerializer.Deserialize<T>(text, Options);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("Некорректный JSON.", ex);
            }
        }

        private static object ConvertValue(JsonElement value)
        {
            // Numbers become int when they fit, else long, else double, so 5 gives int, 3000000000
            // gives long and 1.5 gives double. A name repeated within one object makes
            // ToDictionary throw ArgumentException.
            return value.ValueKind switch
            {
                JsonValueKind.Object => value.EnumerateObject().ToDictionary(p => p.Name, p => ConvertValue(p.Value), StringComparer.Ordinal),
                JsonValueKind.Array => new ArrayList(value.EnumerateArray().Select(ConvertValue).ToArray()),
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt32(out var integer) ? (object)integer : value.TryGetInt64(out var longValue) ? (object)longValue : (object)value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            };
        }
    }
}

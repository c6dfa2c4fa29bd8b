/*
 * A System.Text.Json converter for Dictionary<TKey,TValue>. Write serializes each key and each
 * value through the same options, so their own converters apply. Read branches on the first token.
 * In the object form, keys come from property names through the TKey type converter. In the list
 * form, they come from the serializer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.JsonConverters
{
    /// <summary>
    /// Writes a dictionary as a list of <c>{"Key":…,"Value":…}</c> objects, as the gateway expects.
    /// Reads that list form (names in any case) or a plain JSON object.
    /// </summary>
    internal class DictionaryConverter<TKey, TValue> : JsonConverter<Dictionary<TKey, TValue>>
    {
        public override Dictionary<TKey, TValue> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var dictionary = new Dictionary<TKey, TValue>();

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // Plain object: each property name is the key.
                var keyConverter = TypeDescriptor.GetConverter(typeof(TKey));
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    // Property names are always text, so for a Guid key the name is parsed by the
                    // Guid type converter. A name that converter rejects throws.
                    var key = (TKey)keyConverter.ConvertFromInvariantString(reader.GetString());
                    // Steps from the name to its value. Deserialize then consumes the whole value,
                    // so the next Read lands on the following name or on EndObject.
                    reader.Read();
                    // Indexer assignment, so a repeated name keeps the last value instead of
                    // throwing.
                    dictionary[key] = JsonSerializer.Deserialize<TValue>(ref reader, options);
                }

                return dictionary;
            }

            // Any other start token, such as a string or a number, is rejected.
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException($"Expected an array or an object for {typeToConvert}.");

            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType != JsonTokenType.StartObject)
                    throw new JsonException("Expected a {\"Key\",\"Value\"} object.");

                // A missing Key or Value stays default. An entry without Key then stores under
                // default(TKey): Guid.Empty for a Guid key, while a null string key makes the
                // indexer throw.
                TKey key = default;
                TValue value = default;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    var name = reader.GetString();
                    reader.Read();
                    // Names match in any case, so "key" works too; any other property is skipped
                    // with its whole value.
                    if (string.Equals(name, "Key", StringComparison.OrdinalIgnoreCase))
                        key = JsonSerializer.Deserialize<TKey>(ref reader, options);
                    else if (string.Equals(name, "Value", StringComparison.OrdinalIgnoreCase))
                        value = JsonSerializer.Deserialize<TValue>(ref reader, options);
                    else
                        reader.Skip();
                }

                // For example, [{"Key":1,"Value":"a"},{"Key":1,"Value":"b"}] yields {1:"b"}: a
                // repeated key keeps the last value.
                dictionary[key] = value;
            }

            return dictionary;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<TKey, TValue> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var pair in value)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Key");
                // Keys go through the serializer, so a Guid key is written as a JSON string and an
                // int key as a number.
                JsonSerializer.Serialize(writer, pair.Key, options);
                writer.WritePropertyName("Value");
                JsonSerializer.Serialize(writer, pair.Value, options);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }
    }
}

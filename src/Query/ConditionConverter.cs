/*
 * Json.NET converter that reads the polymorphic ICondition. An array becomes a
 * ConditionCollection, an object with a Union key becomes a ConditionUnion, and an object with a
 * Propery key becomes a ConditionItem. Any other token reads as null, and because CanWrite is
 * false, writing falls back to default serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZenteRa.Lib.Query
{
    public class ConditionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ICondition);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartArray)
            {
                JArray content = JArray.Load(reader);
                // Passing the serializer carries its settings and converters into the nested
                // conversion.
                return content.ToObject<ConditionCollection>(serializer);
            }

            if (reader.TokenType == JsonToken.StartObject)
            {
                JObject content = JObject.Load(reader);

                // Union is tested first, so an object holding both keys becomes a ConditionUnion.
                if (content["Union"] != null)
                {
                    return content.ToObject<ConditionUnion>(serializer);
                }

                if (content["Propery"] != null)
                {
                    return content.ToObject<ConditionItem>(serializer);
                }
            }

            return null;
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}

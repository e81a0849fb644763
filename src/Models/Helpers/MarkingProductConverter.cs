/*
 * Reads a MarkingProduct from JSON and stamps its Token with the Guid parsed from the key given to
 * the constructor. Writing emits the object's default JSON form.
 */
using System;
using Get.Front.SoldaFen.Models.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Get.Front.SoldaFen.Models.Helpers
{
    public class MarkingProductConverter: JsonConverter<MarkingProduct>
    {
        private readonly Guid _apiKey;

        public MarkingProductConverter(string apiKey)
        {
            // A key that is not a valid Guid makes construction throw, so the converter cannot
            // exist without a parsed key.
            _apiKey = Guid.Parse(apiKey);
        }

        public override MarkingProduct ReadJson(JsonReader reader, Type objectType, MarkingProduct existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null deserializes to null, which is returned without setting Token.
            var value = JsonConvert.DeserializeObject<MarkingProduct>(JToken.Load(reader).ToString());
            if (value != null)
            {
                value.Token = _apiKey;
            }
            return value;
        }

        public override void WriteJson(JsonWriter writer, MarkingProduct value, JsonSerializer serializer)
        {
            // Default settings again, as in ReadJson: the passed serializer would call this
            // converter for the same object without end.
            JToken.FromObject(value).WriteTo(writer);
        }
    }
}

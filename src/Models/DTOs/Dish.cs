/*
 * Describes a dish by id, code, name and volume. Volume is kept non-null after JSON reading.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Dish
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("volume")]
        public decimal? Volume { get; set; } = 0;

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Json.NET calls this after reading. An explicit "volume": null would otherwise leave
            // Volume null, and this turns it back into 0.
            Volume = Volume ?? 0;
        }

    }
}

/*
 * Holds one product record read from JSON; Token has no JSON name and is filled in by
 * MarkingProductConverter instead.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class MarkingProduct
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
        public Guid Token { get; set; }
        
        [JsonProperty("gtin")]
        public string Gtin { get; set; } = "";
    }
}

/*
 * A keg is identified by its public id, together with its GTIN and CIS strings.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Keg
    {
        public Keg() { }

        [JsonProperty("publicId")]
        public Guid PublicId { get; set; }
        [JsonProperty("gtin")]
        public string Gtin { get; set; }
        [JsonProperty("cis")]
        public string Cis { get; set; }
    }
}

/*
 * A tap, with its public id, name and the keg attached to it.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Taps
    {
        public Taps() { }

        [JsonProperty("publicId")]
        public Guid PublicId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// The JSON key is capitalized as "Keg", unlike the other keys.
        /// </summary>
        [JsonProperty("Keg")]
        public Keg Keg { get; set; }
    }
}

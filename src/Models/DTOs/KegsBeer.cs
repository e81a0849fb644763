/*
 * Pairs one dish with the list of taps that pour it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class KegsBeer
    {
        public KegsBeer() { }

        [JsonProperty("dish")]
        public Dish Dish { get; set; }
        [JsonProperty("taps")]
        public List<Taps> Taps { get; set; }
    }
}

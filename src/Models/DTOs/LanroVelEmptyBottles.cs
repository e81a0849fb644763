/*
 * Reports empty bottles. TotalCount is set on its own and is not computed from Items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelEmptyBottles
    {
        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }
        /// <summary>
        /// The JSON key is "bottle", singular, although it holds a list.
        /// </summary>
        [JsonProperty("bottle")]
        public List<EmptyBottleItem> Items { get; set; }
    }
}
